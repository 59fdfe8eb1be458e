/*
 * Plate-solves a camera image with one of three external solver executables and uses the result to
 * sync the telescope or slew it to a chosen image point. Each solve button refuses to start while
 * the BackgroundWorker is busy, resets the per-run counters, has SelectPictureToSolve pick the
 * image, and starts the solver named in appSettings with arguments built from the text boxes and
 * the mount position. The worker then polls that shared process once a second. On exit code 0 it
 * reports the sentinel 1110, and ProgressChanged uses _astrometryProcessInUse to pick the reader
 * that parses the solver's result file into AstrometryRA (hours), AstrometryDEC (degrees) and the
 * angle and resolution labels. Sync and Go To act only after _astrometrySuccess is set: Sync goes
 * through the ASCOM Transform, Go To through DefinePointOfInterestCoordinates. PSPW refuses empty
 * FOV boxes, and ASTAP gets a -fov hint only after a successful field-of-view calculation.
 */
using ASCOM.Astrometry.Transform;
using ASCOM.DriverAccess;
using ASCOM.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;


namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Interaction logic for AstrometryInterface.xaml
    /// </summary>
    public partial class AstrometryInterface : Window
    {

        Camera MyCamera;
        Telescope MyTelescope;
        string _imageDirectory;

        /// <summary>
        /// Pixel position whose sky coordinates Go To and UpdatePointOfInterest compute; it is
        /// public, so it can be replaced between calls.
        /// </summary>
        public PointOfInterest _pointOnImage;
        MainWindow mainWindow;
        
        /// <summary>
        /// Used by Sync to turn the solved J2000 position into apparent coordinates; only the
        /// parameterised constructor creates it, so the parameterless one leaves it, the camera and
        /// the telescope null.
        /// </summary>
        Transform Transform;
        
        /// <summary>
        /// Written by the Initiate methods on the UI thread and polled from the worker thread for
        /// HasExited and ExitCode; RunWorkerCompleted also reads it to kill the solver after a
        /// cancellation.
        /// </summary>
        System.Diagnostics.Process MyAstrometryProcess;
        
        /// <summary>
        /// Solved centre once a reader has run: RA in hours, Dec in degrees, as Transform.SetJ2000
        /// in Sync takes them.
        /// </summary>
        double AstrometryRA, AstrometryDEC;
        /// <summary>
        /// _astrometryImagePath locates the PSPW and ASTAP result files beside the image;
        /// _astrometryProcessInUse ("ASPS", "PSPW" or "ASTAP") picks both the file filter and the
        /// result reader.
        /// </summary>
        string _astrometryImagePath, _astrometryProcessInUse;
        /// <summary>
        /// Set on the worker thread when the solver exits with code 0, and cleared again by a
        /// reader that finds no usable result; Sync, Go To and UpdatePointOfInterest all check it.
        /// </summary>
        bool _astrometrySuccess;
        
        /// <summary>
        /// Each counter lets RunWorkerCompleted show its message at most once per run;
        /// ResetErrorMessage zeroes them, together with report, before every solve.
        /// </summary>
        int  countError = 0, countCancel = 0, countSuccess = 0;
        /// <summary>
        /// Gate in DoWork so the 1110 result report is sent at most once per run.
        /// </summary>
        int report = 0;
        /// <summary>
        /// Arcseconds per pixel from the last field-of-view calculation.
        /// </summary>
        double _samplingX;
        double _samplingY;
        /// <summary>
        /// True only after the last field-of-view calculation parsed all its inputs;
        /// BuildASTAPCommandParameters adds a -fov hint only then.
        /// </summary>
        bool _correctlyCalculated;
        /// <summary>
        /// One worker is reused for every solve, so each start first checks IsBusy; its handlers
        /// are attached in Window_Loaded.
        /// </summary>
        System.ComponentModel.BackgroundWorker AstrometryBackgroundWorker = new System.ComponentModel.BackgroundWorker();
        Util utilitaireASCOM = new Util();
        
        /// <summary>
        /// Pixel column and row of a point on the image, compared with GetCenterCoordinates to get
        /// its offset from the image centre.
        /// </summary>
        public class PointOfInterest
        {
            internal int _X;
            internal int _Y;
            
            public PointOfInterest(int x, int y)
            {
                this._X = x;
                this._Y = y;
            }
            
            public override string ToString()
            {
                return "X= " + _X.ToString() + " Y= " + _Y.ToString();
            }
            
        }
        
        /// <summary>
        /// Designer constructor: camera, telescope, main window and Transform stay unset, so the
        /// handlers that use them need the other constructor.
        /// </summary>
        public AstrometryInterface()
        {
            InitializeComponent();

        }
        
        /// <summary>
        /// Keeps the camera, telescope, point and main window for all later handlers and creates
        /// the Transform that Sync uses.
        /// </summary>
        public AstrometryInterface(Camera myCamera, Telescope myTelescope, string text, PointOfInterest pointOfInterest, MainWindow mainWindow)
        {
            InitializeComponent();
            
            this.MyCamera = myCamera;
            this.MyTelescope = myTelescope;
            this._imageDirectory = text;
            this._pointOnImage = pointOfInterest;
            this.mainWindow = mainWindow;

            Transform = new Transform();
        }
        
        private void buttonRefreshCoordinates_Click(object sender, RoutedEventArgs e)
        {
            DisplayCoords();
        }
        
        /// <summary>
        /// Writes the mount's current position into the coordinate boxes; ConvertCoordInRadians
        /// later reads these same boxes, so PSPW gets whatever they hold, whether edited or not.
        /// </summary>
        private void DisplayCoords()
        {
            //Get RA coordinates from the telescope
            string temp_RA_coord = utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension);
            
            // HoursToHMS returns "HH:MM:SS", so pieces 0 to 2 are hours, minutes and seconds; for
            // example 5.5 h gives "05:30:00".
            this.textBoxRAHH.Text = temp_RA_coord.Split(':')[0];
            this.textBoxRAMM.Text = temp_RA_coord.Split(':')[1];
            this.textBoxRASS.Text = temp_RA_coord.Split(':')[2];

            //Get Dec coordinates from the telescope
            string temp_Dec_coord = utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":");
            // With ":" as the seconds delimiter too, the string ends with a trailing ":", so Split
            // yields one extra empty piece and [2] is still the seconds.
            this.textBoxDECdeg.Text = temp_Dec_coord.Split(':')[0];
            this.textBoxDECmin.Text = temp_Dec_coord.Split(':')[1];
            this.textBoxDECsec.Text = temp_Dec_coord.Split(':')[2];
            
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            mainWindow.killAstrometryInterface();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Pixel sizes are rounded to two decimals and written in the machine's culture; the
            // FOV calculation parses them back in that culture, and the command builders turn ','
            // into '.'.
            textBoxPixelSizeX.Text = Math.Round(MyCamera.PixelSizeX, 2).ToString();
            textBoxPixelSizeY.Text = Math.Round(MyCamera.PixelSizeY, 2).ToString();
            textBoxSensorSizeX.Text = MyCamera.CameraXSize.ToString();
            textBoxSensorSizeY.Text = MyCamera.CameraYSize.ToString();
            
            DisplayCoords();
            
            AstrometryBackgroundWorker.WorkerReportsProgress = true;
            AstrometryBackgroundWorker.WorkerSupportsCancellation = true;
            AstrometryBackgroundWorker.DoWork             += new System.ComponentModel.DoWorkEventHandler(AstrometryBackgroundWorker_DoWork);
            AstrometryBackgroundWorker.ProgressChanged    += new System.ComponentModel.ProgressChangedEventHandler(AstrometryBackgroundWorker_ProgressChanged);
            AstrometryBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(AstrometryBackgroundWorker_RunWorkerCompleted);

            // RefreshSection makes AppSettings reread the file, so a value saved earlier by the
            // TextChanged handler is seen; FOCAL_LENGTH must exist, because Get returns null
            // otherwise and ToString then throws.
            ConfigurationManager.RefreshSection("appSettings");
            string FL = ConfigurationManager.AppSettings.Get("FOCAL_LENGTH").ToString();
            // Assigning Text raises textBoxFocalLength_TextChanged, which writes this same value
            // back to the config file.
            textBoxFocalLength.Text = FL;
        }
        
        private void buttonCalculateFieldOfView_Click(object sender, RoutedEventArgs e)
        {
            string pixel_X_S = textBoxPixelSizeX.Text;
            string pixel_Y_S = textBoxPixelSizeY.Text;
            string sensor_X_S = textBoxSensorSizeX.Text;
            string sensor_Y_S = textBoxSensorSizeY.Text;
            string focale_L = textBoxFocalLength.Text;
            try
            {
                // With pixel size in micrometres and focal length in millimetres, 206 × size ÷
                // focal is arcseconds per pixel; for example 206 × 3.76 / 500 = 1.549.
                _samplingX = 206 * double.Parse(pixel_X_S) / double.Parse(focale_L); // Dimension d'un pixel en seconds of arc
                _samplingY = 206 * double.Parse(pixel_Y_S) / double.Parse(focale_L);
                
                // Arcseconds per pixel × pixel count ÷ 60 gives arcminutes; for example 1.549 ×
                // 6000 / 60 = 154.9.
                double FOV_X = _samplingX * double.Parse(sensor_X_S) / 60; // taille du champ en minute d'arc
                double FOV_Y = _samplingY * double.Parse(sensor_Y_S) / 60; // taille du champ en minute d'arc
                
                textBoxFOVX.Text = Math.Round(FOV_X, 2).ToString();
                textBoxFOVY.Text = Math.Round(FOV_Y, 2).ToString();
                
                _correctlyCalculated = true;
                
            }
            catch (Exception)
            {
                // Reached on a FormatException from any box, leaving the FOV boxes unchanged; a
                // focal length of 0 throws nothing and gives infinite values with the flag set
                // true.
                MessageBox.Show("Please check decimal separator");
                _correctlyCalculated = false;
            }
        }
        
        private void buttonSaveFocalLength_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationManager.RefreshSection("appSettings");
            // Opens the executable's own config file for writing; the FOCAL_LENGTH key must
            // already exist, since the indexer otherwise gives null and setting Value throws.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings["FOCAL_LENGTH"].Value = textBoxFocalLength.Text;
            configuration.AppSettings.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);
            MessageBox.Show("Parameters saved");
        }

        private void buttonASPS_Click(object sender, RoutedEventArgs e)
        {
            // One solve at a time: a second one would replace the process the worker watches.
            if (AstrometryBackgroundWorker.IsBusy)
            {
                MessageBox.Show("Astrometry is running, please cancel first if needed");
                return;
            }
            ResetErrorMessage(); // RESET
            // Set before the dialog opens, because SelectPictureToSolve and, later,
            // ProgressChanged both branch on this name.
            _astrometryProcessInUse = "ASPS";
            try
            {
                InitiateASPSSolving("NEAR");
            }
            catch (Exception)
            {
                // Shown for any failure in the start step, whether the dialog was cancelled or the
                // solver quit within half a second; then every process with the given name is
                // killed.
                MessageBox.Show("Must select an Image!");
                KillAstrometryProcesses("PlateSolver");
                return;
            }
            // The worker now polls MyAstrometryProcess each second until it exits, the run is
            // cancelled or 180 polls pass.
            AstrometryBackgroundWorker.RunWorkerAsync(MyAstrometryProcess.Id);
        }
        
        private void buttonBlindSolving_Click(object sender, RoutedEventArgs e)
        {
            if (AstrometryBackgroundWorker.IsBusy)
            {
                MessageBox.Show("Astrometry is running, please cancel first if needed");
                return;
            }
            ResetErrorMessage(); // RESET
            _astrometryProcessInUse = "ASPS";
            try
            {
                // Same flow as the near solve, but the argument line carries no mount position.
                InitiateASPSSolving("BLIND");
            }
            catch (Exception)
            {
                MessageBox.Show("Must select an Image!");
                KillAstrometryProcesses("PlateSolver");
                return;
            }
            AstrometryBackgroundWorker.RunWorkerAsync(MyAstrometryProcess.Id);
            
            
        }
        
        private void InitiateASPSSolving(string SolvingType)
        {
            _astrometrySuccess = false;
            //Picture will be selected from Image Directory
            string realFilePath = "";
            try
            {
                 realFilePath = SelectPictureToSolve(_astrometryProcessInUse);
        
            }
            catch (Exception)
            {
                
                throw;
            }
            
            MyAstrometryProcess = new System.Diagnostics.Process();
            ProcessStartInfo MyProcessStartInfo = new ProcessStartInfo();
                MyProcessStartInfo.UseShellExecute  = false;
                MyProcessStartInfo.WindowStyle      = ProcessWindowStyle.Hidden;
                // The executable path comes from the ALL_SKY app setting; if the key is missing,
                // FileName stays null, Start throws, and the caller reports it as a missing image.
                MyProcessStartInfo.FileName         = ConfigurationManager.AppSettings.Get("ALL_SKY");
                
            // A SolvingType other than NEAR or BLIND leaves Arguments empty.
            if (SolvingType == "NEAR")
            {
                MyProcessStartInfo.Arguments = BuildASPSCommandParameters(realFilePath);
            }
            if (SolvingType == "BLIND")
            {
                MyProcessStartInfo.Arguments = BuildASPSCommandParametersBlindSolving(realFilePath);
            }
            
            MyAstrometryProcess.StartInfo = MyProcessStartInfo;
            MyAstrometryProcess.Start();
            //Check that process has started
            Thread.Sleep(500);
            // The UI thread sleeps 500 ms first; a solver that has already exited by then, for any
            // reason, counts as a failed start, and the exception reaches the button handler.
            if (MyAstrometryProcess.HasExited)
            {
                throw new Exception("process Exited");
            }
        }
        
        private string BuildASPSCommandParameters(string imagePath)
        {
            StringBuilder commandParametersBuilder = new StringBuilder();
            // Space-separated: /SOLVEFILE, quoted image path, result file, focal length, pixel
            // size X, RA degrees, Dec degrees and 5.0; values typed with ',' are sent with '.'.
            commandParametersBuilder.Append("/SOLVEFILE");
            commandParametersBuilder.Append(" ");
            // Quoted, so a path with spaces stays one argument.
            commandParametersBuilder.Append("\"" + imagePath + "\"");
            commandParametersBuilder.Append(" ");
            // Relative path: with UseShellExecute false and no WorkingDirectory, the solver
            // inherits this process's current directory, and DisplayCoordsAstrometryFromASPS reads
            // the same relative path, so both refer to one file while that directory is unchanged.
            string resultTextFileLocation = @".\Astrometry\Result.txt";
            commandParametersBuilder.Append(resultTextFileLocation);
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append(textBoxFocalLength.Text.Replace(",", "."));
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append(textBoxPixelSizeX.Text.Replace(",", "."));
            commandParametersBuilder.Append(" ");
            // Mount RA in hours is turned into degrees, as the solver takes it, and Dec is in
            // degrees; both are rounded to two decimals as a search hint.
            commandParametersBuilder.Append(Math.Round(MyTelescope.RightAscension * 15, 2).ToString().Replace(",", "."));
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append(Math.Round(MyTelescope.Declination, 2).ToString().Replace(",", "."));
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append("5.0");
            
            return commandParametersBuilder.ToString();
        }
        
        private string BuildASPSCommandParametersBlindSolving(string imagePath)
        {
            StringBuilder commandParametersBuilder = new StringBuilder();
            // Same leading arguments as the near solve, then a final 3 where the near solve puts
            // the RA, Dec and 5.0 values.
            commandParametersBuilder.Append("/SOLVEFILE");
            commandParametersBuilder.Append(" ");
            // Quoted, so a path with spaces stays one argument.
            commandParametersBuilder.Append("\"" + imagePath + "\"");
            commandParametersBuilder.Append(" ");
            string resultTextFileLocation = @".\Astrometry\Result.txt";
            commandParametersBuilder.Append(resultTextFileLocation);
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append(textBoxFocalLength.Text.Replace(",","."));
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append(textBoxPixelSizeX.Text.Replace(",", "."));
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append("3");
            
            return commandParametersBuilder.ToString();
        }
        
        /// <summary>
        /// CancelAsync only raises CancellationPending; DoWork sees it after its current one-second
        /// sleep, and RunWorkerCompleted then kills the solver.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (AstrometryBackgroundWorker.IsBusy)
            {
                AstrometryBackgroundWorker.CancelAsync();
            }
        }
        
        private void buttonPSPW_Click(object sender, RoutedEventArgs e)
        {
            if (AstrometryBackgroundWorker.IsBusy)
            {
                MessageBox.Show("Astrometry is running, please cancel first if needed");
                return;
            }
            // Only emptiness is checked here; text that is not a number makes
            // ConvertCoordInRadians throw inside the try below, which shows the image message.
            if (textBoxFOVX.Text == "" || textBoxFOVY.Text == "")
            {
                MessageBox.Show("FOVX and FOVY are required");
                return;
            }
            
            ResetErrorMessage(); // RESET
            
            _astrometryProcessInUse = "PSPW";
            try
            {
                InitiatePSPWSolving();
            }
            catch (Exception)
            {
                MessageBox.Show("Must select an Image!");
                KillAstrometryProcesses("PlateSolve2");
                return;
            }
            
            AstrometryBackgroundWorker.RunWorkerAsync(MyAstrometryProcess.Id);
            
        }
        
        /// <summary>
        /// Zeroes the once-per-run message counters and the report gate; every solve button calls
        /// it before starting a run.
        /// </summary>
        private void ResetErrorMessage()
        {
            countError = 0;
            countCancel = 0;
            countSuccess = 0;
            report = 0;
        }
        
        private void InitiatePSPWSolving()
        {
            _astrometrySuccess = false;
            //Select Image for Astrometry
            string realFilePath = "";
            try
            {
                realFilePath = SelectPictureToSolve(_astrometryProcessInUse);
                _astrometryImagePath = realFilePath;
                //if image is not selected exception is thrown
            }
            catch (Exception)
            {
                
                // Any selection failure, including a TIFF conversion error, is turned into this
                // one generic exception.
                throw new Exception("image not selected");
            }
            
            MyAstrometryProcess = new System.Diagnostics.Process();
            ProcessStartInfo MyAstrometryStartInfo = new ProcessStartInfo();
                // The PLATESOLVER setting names this executable; unlike the ASPS and ASTAP lines,
                // its arguments are comma-separated.
                MyAstrometryStartInfo.CreateNoWindow = true;
                MyAstrometryStartInfo.WindowStyle     = ProcessWindowStyle.Hidden;
                MyAstrometryStartInfo.UseShellExecute = false;
                MyAstrometryStartInfo.FileName        = ConfigurationManager.AppSettings.Get("PLATESOLVER");
                MyAstrometryStartInfo.Arguments       = BuildPSPWCommandParameters(realFilePath);
            MyAstrometryProcess.StartInfo = MyAstrometryStartInfo;
            MyAstrometryProcess.Start();
            //Check that process has started
            Thread.Sleep(500);
            if (MyAstrometryProcess.HasExited)
            {
                throw new Exception("error");
            }
        }
        
        private string SelectPictureToSolve(string processName)
        {
            // Each branch opens a file dialog with its own filter; a name that matches no branch
            // returns an empty path without throwing.
            string realFilePath = "";
            
            if (processName == "ASPS")
            {
                string imageFilter = "Images |*.JPG;*.JPEG;*.FITS;*.FIT;*.TIFF;*.TIF";
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = imageFilter;
                // A cancelled dialog leaves the path empty, and the check below turns that into an
                // exception.
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    realFilePath = ofd.FileName;
                }
            
                if (realFilePath == "")
                {
                    throw new Exception("image not selected");
                }
                
                // Upper-cased, so ".tif" in lower case is converted too.
                string extension = System.IO.Path.GetExtension(realFilePath).ToUpperInvariant();
                if (extension == ".TIF" || extension == ".TIFF")
                {
                    // The first path returned by Utils.ConvertTiffToJpeg replaces the TIFF, so the
                    // solver and the later result-file lookup both use that new path.
                    realFilePath = Utils.ConvertTiffToJpeg(realFilePath)[0];
                }
            }
            
            if (processName == "PSPW")
            {
                string imageFilter = "Images |*.JPG;*.JPEG;*.FIT;*.FITS;*.TIF";
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = imageFilter;
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    realFilePath = ofd.FileName;
                }
                
                if (realFilePath == "")
                {
                    throw new Exception("image not selected");
                }
                
                string extension = System.IO.Path.GetExtension(realFilePath).ToUpperInvariant();
                if (extension == ".TIF" || extension == ".TIFF")
                {
                    realFilePath = Utils.ConvertTiffToJpeg(realFilePath)[0];
                }
            }

            if (processName == "ASTAP")
            {
                string imageFilter = "Images | *.FITS;*.FIT; *.JPG; *.PNG; *.BM; *.XISF; *.TIF";
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = imageFilter;
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    realFilePath = ofd.FileName;
                }

                if (realFilePath == "")
                {
                    throw new Exception("image not selected");
                }

                string extension = System.IO.Path.GetExtension(realFilePath).ToUpperInvariant();
                if (extension == ".TIF" || extension == ".TIFF")
                {
                    realFilePath = Utils.ConvertTiffToJpeg(realFilePath)[0];
                }
            }

            // Kept for the PSPW and ASTAP readers, which look for their result files beside this
            // path.
            _astrometryImagePath = realFilePath;
            
            return realFilePath;
        }
        
        private string BuildPSPWCommandParameters(string currentImage)
        {
            // Builds "RA,Dec,FovX,FovY,999,path,0" with the first four values in radians; the
            // image path is appended unquoted.
            string[] coordinates = ConvertCoordInRadians();
            
            StringBuilder commandParametersBuilder = new StringBuilder();
            commandParametersBuilder.Append(coordinates[0]); //RA
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append(coordinates[1]); //Dec
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append(coordinates[2]); //FovX
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append(coordinates[3]); //FovY
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append("999"); //MaxSources
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append(currentImage);
            commandParametersBuilder.Append(",");
            commandParametersBuilder.Append("0"); //water image
            
            return commandParametersBuilder.ToString();
        }
        
        private string[] ConvertCoordInRadians()
        {
            string RAHH = this.textBoxRAHH.Text;
            string RAMM = this.textBoxRAMM.Text;
            string RASS = this.textBoxRASS.Text;
            string DECdeg = this.textBoxDECdeg.Text;
            string DECmin = this.textBoxDECmin.Text;
            string DECsec = this.textBoxDECsec.Text;
            // Minutes add 1/4 degree and seconds 1/240; for example 05:30:00 gives 5×15 + 30/4 + 0
            // = 82.5 degrees, which is 1.4399 radians.
            double RA = (double.Parse(RAHH) * 15 + double.Parse(RAMM) / 4 + double.Parse(RASS) / 240) * Math.PI / 180;
            // The sign of the degrees field applies to the whole value, so -12:30:00 is -12.5 degrees
            // (and -00:30:00 is -0.5).
            double Dec = (DECdeg.Trim().StartsWith("-") ? -1 : 1) * (Math.Abs(double.Parse(DECdeg)) + double.Parse(DECmin) / 60 + double.Parse(DECsec) / 3600) * Math.PI / 180;
            // The FOV boxes hold arcminutes; for example 60 arcminutes is 1 degree, or 0.017453
            // radians.
            double fovX = double.Parse(this.textBoxFOVX.Text) / 60 * Math.PI / 180; // en radian
            double fovY = double.Parse(this.textBoxFOVY.Text) / 60 * Math.PI / 180;
            // double.ToString uses the machine's culture, so ',' decimal points become '.' before
            // joining the comma-separated argument line, where a ',' would split a value in two.
            return new string[] { RA.ToString().Replace(",", "."), Dec.ToString().Replace(",", "."), fovX.ToString().Replace(",", "."), fovY.ToString().Replace(",", ".") };
        }
        
        /// <summary>
        /// GetProcessesByName matches the name without extension across the whole machine, so every
        /// matching process is killed, including any this window did not start.
        /// </summary>
        private static void KillAstrometryProcesses(string processName)
        {
            Process[] astrometryProcesses = Process.GetProcessesByName(processName);
            if (astrometryProcesses.Length > 0)
            {
                foreach (Process processToKill in astrometryProcesses)
                {
                    processToKill.Kill();
                }
            }
        }

        private void buttonASTAP_Click(object sender, RoutedEventArgs e)
        {
            if (AstrometryBackgroundWorker.IsBusy)
            {
                MessageBox.Show("Astrometry is running, please cancel first if needed");
                return;
            }
            ResetErrorMessage(); // RESET

            // Set before the dialog, since the ASTAP branch of SelectPictureToSolve and the ASTAP
            // reader both key on it.
            _astrometryProcessInUse = "ASTAP";
            try
            {
                InitiateASTAPSolving();
            }
            catch (Exception)
            {
                MessageBox.Show("Must select an Image!");
                KillAstrometryProcesses("astap");
                return;
            }

            AstrometryBackgroundWorker.RunWorkerAsync(MyAstrometryProcess.Id);
        }

        private void InitiateASTAPSolving()
        {
            _astrometrySuccess = false;
            //Select Image for Astrometry
            string realFilePath = "";
            try
            {
                realFilePath = SelectPictureToSolve(_astrometryProcessInUse);
                _astrometryImagePath = realFilePath;
                //if image is not selected exception is thrown
            }
            catch (Exception)
            {

                throw new Exception("image not selected");
            }

            MyAstrometryProcess = new System.Diagnostics.Process();
            ProcessStartInfo MyAstrometryStartInfo = new ProcessStartInfo();
            MyAstrometryStartInfo.CreateNoWindow = true;
            MyAstrometryStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            MyAstrometryStartInfo.UseShellExecute = false;
            // The ASTAP app setting names the executable; the argument line is built by
            // BuildASTAPCommandParameters.
            MyAstrometryStartInfo.FileName = ConfigurationManager.AppSettings.Get("ASTAP");
            MyAstrometryStartInfo.Arguments = BuildASTAPCommandParameters(realFilePath);
            MyAstrometryProcess.StartInfo = MyAstrometryStartInfo;
            MyAstrometryProcess.Start();
            //Check that process has started
            Thread.Sleep(500);
            if (MyAstrometryProcess.HasExited)
            {
                throw new Exception("error");
            }
        }
        
        private string BuildASTAPCommandParameters(string currentImage)
        {
            StringBuilder commandParametersBuilder = new StringBuilder();
            //all arguments are optional and can be combined.
            commandParametersBuilder.Append(" ");
            // Produces " -f \"path\"" and, after a successful FOV calculation, " -fov d", where d
            // is the diagonal field in degrees.
            commandParametersBuilder.Append("-f");
            commandParametersBuilder.Append(" ");
            commandParametersBuilder.Append("\"" + currentImage + "\"");

            if (_correctlyCalculated)
            {
                //calculate FOV
                double FOV_X = double.Parse(textBoxFOVX.Text) / 60; // taille du champ en degrés
                double FOV_Y = double.Parse(textBoxFOVY.Text) / 60; // taille du champ en degrés
                // Diagonal of the field; for example 154.9 and 103.3 arcminutes give 2.582 and
                // 1.722 degrees, then √(6.665 + 2.964) = 3.10.
                double FOV = Math.Round(Math.Sqrt(Math.Pow(FOV_X, 2.0) + Math.Pow(FOV_Y, 2.0)), 2);

                commandParametersBuilder.Append(" ");
                commandParametersBuilder.Append("-fov");
                commandParametersBuilder.Append(" ");
                // Invariant culture keeps '.' as the decimal point whatever the machine's culture.
                commandParametersBuilder.Append(FOV.ToString(CultureInfo.InvariantCulture));
            }

            return commandParametersBuilder.ToString();
        }
        
        private void DisplayCoordsAstrometryFromASTAP()
        {
            FileInfo fileinfo = new FileInfo(_astrometryImagePath);
            // The result file sits beside the image with the extension swapped to .wcs.
            string file = System.IO.Path.ChangeExtension(fileinfo.Name, ".wcs");
            string path = System.IO.Path.Combine(fileinfo.DirectoryName, file);
            if (!File.Exists(path))
            {
                // No result: Sync and Go to keep refusing, as before any solve.
                _astrometrySuccess = false;
                MessageBox.Show("Sorry, Astrometry failed");
                return;
            }
            // Every line is scanned, so a key that appears on several lines keeps its last value.
            string[] lt = File.ReadAllLines(path);
            // A key absent from the file leaves its string empty, and the Split('E')[1] below then
            // throws.
            string CRVAL1 = "", CRVAL2 = "", CDELT1 = "", CROTA1 = "";
            
            foreach (string l in lt)
            {
                // IndexOf matches the key anywhere in the line; the value is the text between the
                // first '=' and the first '/', for example "CRVAL1  =  8.2500000E+001 / RA" gives
                // "  8.2500000E+001".
                if (l.IndexOf("CRVAL1") > -1)
                {
                    CRVAL1 = l.Split('/')[0].Split('=')[1];
                }
                
                if (l.IndexOf("CRVAL2") > -1)
                {
                    CRVAL2 = l.Split('/')[0].Split('=')[1];
                }
                
                if (l.IndexOf("CDELT1") > -1)
                {
                    CDELT1 = l.Split('/')[0].Split('=')[1];
                }
                
                if (l.IndexOf("CROTA1") > -1)
                {
                    CROTA1 = l.Split('/')[0].Split('=')[1];
                }
                
            }
            
            // The values are written with a '.' decimal point and parsed that way, whatever the
            // machine's culture.
            string CRVAL1Value = CRVAL1.Split('E')[0].Replace(" ", "");
            // The value must contain an 'E': the text before it, with spaces removed, is the
            // mantissa, and the text after it the signed exponent, for example "8.2500000" and
            // "+001".
            string CRVAL1Expo = CRVAL1.Split('E')[1];
            double RA = GetRA(ref CRVAL1Value, ref CRVAL1Expo);
            
            string CRVAL2Value = CRVAL2.Split('E')[0].Replace(" ", "");
            string CRVAL2Expo = CRVAL2.Split('E')[1];
            double DEC = GetDEC(ref CRVAL2Value, ref CRVAL2Expo);
            
            string CROTA1Value = CROTA1.Split('E')[0].Replace(" ", "");
            string CROTA1Expo = CROTA1.Split('E')[1];
            double ANGLE = GetANGLE(ref CROTA1Value, ref CROTA1Expo);
            ANGLE = Math.Round(ANGLE, 2);
            
            string CDELT1Value = CDELT1.Split('E')[0].Replace(" ", "");
            string CDELT1Expo = CDELT1.Split('E')[1];
            double RESOLUTION = GetRESOLUTION(ref CDELT1Value, ref CDELT1Expo);
            // CDELT1 is in degrees per pixel; × 3600 gives arcseconds per pixel, for example
            // 4.3E-4 gives 1.548.
            RESOLUTION = Math.Round((RESOLUTION * 3600), 4);
            
            // RA is in degrees here; DegreesToHMS divides by 15, so 82.5 gives "05:30:00".
            string actualRA = utilitaireASCOM.DegreesToHMS(RA);
            this.textBoxResRAHH.Text = actualRA.Split(':')[0];
            this.textBoxResRAMM.Text = actualRA.Split(':')[1];
            this.textBoxResRASS.Text = actualRA.Split(':')[2];

            string actualDEC = utilitaireASCOM.DegreesToDMS(DEC, ":", ":", ":");
            this.textBoxResDECdeg.Text = actualDEC.Split(':')[0];
            this.textBoxResDECmin.Text = actualDEC.Split(':')[1];
            this.textBoxResDECsec.Text = actualDEC.Split(':')[2];
            
            this.labelResolution.Content = RESOLUTION.ToString();
            this.labelAngle.Content = ANGLE.ToString();
            
            // TimeSpan.Parse of "05:30:00" gives 5.5 hours, so the stored RA has only the
            // precision of the HMS string.
            AstrometryRA = TimeSpan.Parse(actualRA).TotalHours; //en heures
            AstrometryDEC = DEC;
            
        }
        
        /// <summary>
        /// Rebuilds mantissa × 10^exponent by hand with signs handled separately. Example: "2.7"
        /// and "-4" give 2.7 × 10^-4. GetANGLE, GetDEC and GetRA repeat the same steps.
        /// </summary>
        private double GetRESOLUTION(ref string CDELT1Value, ref string CDELT1Expo)
        {
            double CDELT1Result;
            // Any '-' in the mantissa makes the result negative once all minus signs are removed;
            // the digits are parsed with '.' as the decimal point.
            if (CDELT1Value.IndexOf("-") > -1)
            {
                CDELT1Value = CDELT1Value.Replace("-", "");
                CDELT1Result = -1 * double.Parse(CDELT1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                CDELT1Result = double.Parse(CDELT1Value, CultureInfo.InvariantCulture);
            }
            
            double CDELT1ExpoResult = 0;
            // An exponent such as "-004" gives −4 and "+001" gives 1; the exponent digits are
            // parsed in the machine's culture.
            if (CDELT1Expo.IndexOf("-") > -1)
            {
                CDELT1Expo = CDELT1Expo.Replace("-", "");
                CDELT1ExpoResult = -1 * double.Parse(CDELT1Expo);
            }
            else
            {
                CDELT1Expo = CDELT1Expo.Replace("+", "");

                CDELT1ExpoResult = double.Parse(CDELT1Expo);
            }
            // With mantissa 2.7 and exponent −4: 2.7 × 0.0001 = 0.00027.
            CDELT1Result = CDELT1Result * (Math.Pow(10, CDELT1ExpoResult));
            
            return CDELT1Result;
        }
        
        /// <summary>
        /// Reads CROTA1, the image angle in degrees; the caller rounds it to two decimals.
        /// </summary>
        private static double GetANGLE(ref string CROTA1Value, ref string CROTA1Expo)
        {
            double CROTA1Result;
            if (CROTA1Value.IndexOf("-") > -1)
            {
                CROTA1Value = CROTA1Value.Replace("-", "");
                CROTA1Result = -1 * double.Parse(CROTA1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                CROTA1Result = double.Parse(CROTA1Value, CultureInfo.InvariantCulture);
            }
            
            double CROTA1ExpoResult = 0;
            if (CROTA1Expo.IndexOf("-") > -1)
            {
                CROTA1Expo = CROTA1Expo.Replace("-", "");
                CROTA1ExpoResult = -1 * double.Parse(CROTA1Expo);
            }
            else
            {
                CROTA1Expo = CROTA1Expo.Replace("+", "");
                
                CROTA1ExpoResult = double.Parse(CROTA1Expo);
            }
            CROTA1Result = CROTA1Result * (Math.Pow(10, CROTA1ExpoResult));
            
            return CROTA1Result;
        }
        
        /// <summary>
        /// Reads CRVAL2, the solved Dec in degrees, which the caller stores directly.
        /// </summary>
        private static double GetDEC(ref string CRVAL2Value, ref string CRVAL2Expo)
        {
            double CRVAL2Result;
            if (CRVAL2Value.IndexOf("-") > -1)
            {
                CRVAL2Value = CRVAL2Value.Replace("-", "");
                CRVAL2Result = -1 * double.Parse(CRVAL2Value, CultureInfo.InvariantCulture);
            }
            else
            {
                CRVAL2Result = double.Parse(CRVAL2Value, CultureInfo.InvariantCulture);
            }
            
            double CRVAL2ExpoResult = 0;
            if (CRVAL2Expo.IndexOf("-") > -1)
            {
                CRVAL2Expo = CRVAL2Expo.Replace("-", "");
                CRVAL2ExpoResult = -1 * double.Parse(CRVAL2Expo);
            }
            else
            {
                CRVAL2Expo = CRVAL2Expo.Replace("+", "");
                
                CRVAL2ExpoResult = double.Parse(CRVAL2Expo);
            }
            CRVAL2Result = CRVAL2Result * (Math.Pow(10, CRVAL2ExpoResult));
            
            return CRVAL2Result;
        }
        
        /// <summary>
        /// Reads CRVAL1, the solved RA in degrees; the caller converts it to hours through the HMS
        /// string.
        /// </summary>
        private static double GetRA(ref string CRVAL1Value, ref string CRVAL1Expo)
        {
            double CRVAL1Result;
            if (CRVAL1Value.IndexOf("-") > -1)
            {
                CRVAL1Value = CRVAL1Value.Replace("-", "");
                CRVAL1Result = -1 * double.Parse(CRVAL1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                CRVAL1Result = double.Parse(CRVAL1Value, CultureInfo.InvariantCulture);
            }
            
            double CRVAL1ExpoResult = 0;
            if (CRVAL1Expo.IndexOf("-") > -1)
            {
                CRVAL1Expo = CRVAL1Expo.Replace("-", "");
                CRVAL1ExpoResult = -1 * double.Parse(CRVAL1Expo);
            }
            else
            {
                CRVAL1Expo = CRVAL1Expo.Replace("+", "");
                
                CRVAL1ExpoResult = double.Parse(CRVAL1Expo);
            }
            CRVAL1Result = CRVAL1Result * (Math.Pow(10, CRVAL1ExpoResult));
            
            return CRVAL1Result;
        }
        
        private void buttonSync_Click(object sender, RoutedEventArgs e)
        {
            if (!MyTelescope.Tracking)
            {
                MessageBox.Show("Please activate Tracking first");
                return;
            }

            // Only a solve whose result was read gives coordinates to sync on.
            if (!_astrometrySuccess)
            {
                MessageBox.Show("Please execute Astrometry first");
                return;
            }

            if (System.Windows.Forms.MessageBox.Show("Synchronise?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                // RAApparent and DECApparent give the solved J2000 position in apparent
                // coordinates, and the mount is synced to those.
                Transform.SetJ2000(AstrometryRA, AstrometryDEC); //en heures
                MyTelescope.SyncToCoordinates(Transform.RAApparent, Transform.DECApparent);
                // The main window's meridian-flip fields take the position just synced.
                mainWindow._MeridianFlipRA = Transform.RAApparent;
                mainWindow._MeridianFlipDEC = Transform.DECApparent;
                DisplayCoords();
            }
        }
        
        private void buttonGoToPoint_Click(object sender, RoutedEventArgs e)
        {
            if (!MyTelescope.Tracking)
            {
                MessageBox.Show("Please activate Tracking first");
                return;
            }
            // Connect is called whether or not the guider is already connected, and a slew is
            // refused while the main window reports guiding.
            if (mainWindow._guider != null)
            {
                mainWindow._guider.Connect(); //si non connecté
                if (mainWindow.getPHD2GuidingState())
                {
                    System.Windows.Forms.MessageBox.Show("PHD2 is guiding, please stop it first");
                    return;
                }
            }
            
            if (System.Windows.Forms.MessageBox.Show("Slew To Point of Interest?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                // Answering No leaves the mount where it is.
                GoToPoPointOfInterest(_pointOnImage); 
                DisplayCoords();
            }
        }
        
        private void GoToPoPointOfInterest(PointOfInterest pointOnImage)
        {
            if (this._astrometrySuccess)
            {
                double RA;
                double DEC;
                //get coordinates  Value in Hours
                DefinePointOfInterestCoordinates(pointOnImage, out RA, out DEC);
                MyTelescope.SlewToCoordinates(RA, DEC); //Value in Hours
            }
            else MessageBox.Show("Please execute Astrometry first");
        }
        
        /// <summary>
        /// Rotates the point's pixel offset from the image centre by the solved angle, scales it by
        /// arcseconds per pixel, adds Dec directly and adds RA divided by cos(Dec). Example: angle
        /// 0, 1.5 arcsec/pixel, centre (1500, 1000) and point (1600, 1000) leave Dec unchanged and
        /// add 100 × 1.5 / 3600 = 0.04167 degrees of RA at Dec 0.
        /// </summary>
        private void DefinePointOfInterestCoordinates(PointOfInterest pointOnImage, out double RA, out double DEC)
        {
            //Get Angle
            double angle = System.Convert.ToDouble(labelAngle.Content); // en degré
            //Get Resolution
            double resolution = System.Convert.ToDouble(labelResolution.Content); // en arc secondes/pixel

            // For PSPW the angle becomes 180 − angle, for example 30 becomes 150.
            if (this._astrometryProcessInUse == "PSPW") angle = 90 + (90 - angle); // approximate presentation of image

            //get image Geometry
            int[] centerCoordinates = GetCenterCoordinates(MyCamera);
            
            int img_x_center = centerCoordinates[0];
            int img_y_center = centerCoordinates[1];
            // deltas on image
            int ImgY = pointOnImage._Y - img_y_center;
            int ImgX = pointOnImage._X - img_x_center;
            //get WCS coordinates of point
            double WCS_X = (ImgX) * Math.Cos(Math.PI * angle / 180) + (ImgY) * Math.Sin(Math.PI * angle / 180);
            
            // WCS_X stays in pixels and is scaled at the RA step below, while WCS_Y is already in
            // degrees.
            double WCS_Y = ((-1 * ImgX) * Math.Sin(Math.PI * angle / 180) + (ImgY) * Math.Cos(Math.PI * angle / 180)) * resolution / 3600;
            
            // The offset is added to the mount's current Declination, not to AstrometryDEC, so the
            // result is relative to where the mount points now.
            DEC = MyTelescope.Declination + WCS_Y;
            
            // Dividing by cos of the target Dec widens the RA step toward the poles: 0.04167
            // degrees at Dec 0 becomes 0.0833 at Dec 60.
            double DiffRA = WCS_X * resolution / Math.Cos((DEC * Math.PI / 180)) / 3600;
            
            // The mount's RA in hours becomes degrees by way of the HMS string, so it carries that
            // string's precision.
            double RAdegrees = utilitaireASCOM.HMSToDegrees(utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension));
            RAdegrees = RAdegrees + DiffRA;
            
            RA = utilitaireASCOM.HMSToHours(utilitaireASCOM.DegreesToHMS(RAdegrees));
        }
        
        private int[] GetCenterCoordinates(Camera myCamera)
        {
            int[] center = new int[2];
            
            // Binned frame size, for example 6000 pixels at bin 2 gives 3000; rounding to 0
            // decimals makes ToString an integer string that int.Parse accepts.
            int x = int.Parse(Math.Round(1.0 * myCamera.CameraXSize / myCamera.BinX, 0).ToString());
            int y = int.Parse(Math.Round(1.0 * myCamera.CameraYSize / myCamera.BinY, 0).ToString());

            // The centre index is rounded up from half the binned width; the "% 3" test picks
            // which formula applies, and both branches give the same result for odd widths
            // divisible by 3. Example: width 3000, divisible by 3, gives (2999/2)+1 = 1500;
            // width 3001 gives 1501.
            if ((x % 3) == 0) center[0] = (x - 1) / 2 + 1; else center[0] = (x / 2) + 1;
            if ((y % 3) == 0) center[1] = (y - 1) / 2 + 1; else center[1] = (y / 2) + 1;

            return center;
        }

        private void AstrometryBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int count =0;
            // Polls once a second until cancellation, solver exit or 180 polls; every way out sets
            // e.Cancel except the success return and the thrown exception.
            while (AstrometryBackgroundWorker.CancellationPending != true)
            {
                //The loop is going to run till all process completed... an its happen when MyAstrometry process is exited
                //We can also use process.WaitForExit(); but it will take too much time.. ;)
                
                Thread.Sleep(1000); // 1Sec 'any delay as u want!
                count++;
                // Each tick's count reaches labelTimer through ProgressChanged on the UI thread.
                AstrometryBackgroundWorker.ReportProgress(count);

                // Only exit code 0 counts as success; any other exit ends the run as failed.
                if (MyAstrometryProcess.HasExited && MyAstrometryProcess.ExitCode == 0)
                {
                    // The report gate is zero at the start of each run, so success is flagged and
                    // 1110 reported only once before the return.
                    if (report == 0) // degueux ... mais efficace
                    {
                        // Set here, on the worker thread, before the reader runs; a reader that
                        // finds no result clears it again.
                        _astrometrySuccess = true;

                        // 1110 is a sentinel, above any tick count reached before the 180 limit,
                        // that makes ProgressChanged read the result file.
                        AstrometryBackgroundWorker.ReportProgress(1110);
                        report++;
                        //Just to Report that has completed
                         
                        //BACKGROUNDWORKER_COMPLETED Event will took care the rest...
                    }
                    return;
                }
                if (MyAstrometryProcess.HasExited)
                {
                    // Throwing ends the worker with e.Error set in RunWorkerCompleted, which shows
                    // the failure message.
                    throw new Exception("Astrometry process exited with code " + MyAstrometryProcess.ExitCode);
                }
                

                //Cancel BackgroundWorker as Astrometry has taken too much time..
                if (count == 180 )//180 rep*1sec = 3 min
                {
                    // Counted as a cancellation rather than an error, so after 180 seconds without
                    // a result the user sees "Astrometry canceled".
                    e.Cancel = true;
                    return; 
                }
            }
            e.Cancel = true;
            
        }

        
        //AstrometryBackgroundWorker_ProgressChanged 
        //This method will take care of ProgressChanged of the backgroundworker on astrometry process
        
        private void AstrometryBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; ordinary ticks show the seconds elapsed, while 999 and 1110
            // blank the label.
            this.labelTimer.Content = e.ProgressPercentage.ToString();
            if (e.ProgressPercentage == 999)
            {
                this.labelTimer.Content = "";
            }
            // Calls the reader for the solver named when the run started; any other name reads
            // nothing.
            if (e.ProgressPercentage == 1110 )
            {
                this.labelTimer.Content = "";
                if (_astrometryProcessInUse == "ASPS")
                {
                    DisplayCoordsAstrometryFromASPS();
                }
                if (_astrometryProcessInUse == "PSPW")
                {
                    DisplayCoordsAstrometryFromPSPW();
                }
                if (_astrometryProcessInUse == "ASTAP")
                {
                    DisplayCoordsAstrometryFromASTAP();
                }
            }
        } 

        private void AstrometryBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Three outcomes: an exception from DoWork, a cancellation by button or timeout, or
            // success; the counters let each message show once per run.
            if (e.Error != null)
            {
                if (countError == 0)
                {
                    MessageBox.Show("Oups something went wrong...Astrometry failed");
                    countError++;
                    return;
                }
            }
            else if (e.Cancelled)
            {
                // On Cancel and on the three-minute timeout the solver is stopped too.
                if (!MyAstrometryProcess.HasExited)
                {
                    MyAstrometryProcess.Kill();
                }
                if (countCancel == 0)
                {
                    MessageBox.Show("Astrometry canceled");
                    countCancel++;
                    return;
                }
            }
            else 
            {
                // Success here means only that the solver exited with code 0; a reader that found
                // no result has already shown its own failure message.
                if (countSuccess == 0)
                {
                    MessageBox.Show("Astrometry complete");
                    countSuccess++;
                }
            }
        }
        
        private void DisplayCoordsAstrometryFromASPS()
        {
            string resultFile = @".\Astrometry\Result.txt";
            // With no result file, the success flag set by DoWork is withdrawn, so Sync and Go To
            // refuse.
            if (!File.Exists(resultFile))
            {
                _astrometrySuccess = false;
                MessageBox.Show("Sorry, Astrometry failed");
                return;
            }
            // The file needs at least seven lines, since index 6 is read; index 1 is taken as RA
            // degrees and index 2 as Dec degrees.
            string[] resultLine = File.ReadAllLines(resultFile);
            // Lines 1, 2, 5 and 6 are taken as RA degrees, Dec degrees, resolution and angle,
            // written with a '.' decimal point; the labels show them in the machine's culture,
            // as DefinePointOfInterestCoordinates reads them.
            AstrometryRA = double.Parse(resultLine[1], CultureInfo.InvariantCulture);
            AstrometryDEC = double.Parse(resultLine[2], CultureInfo.InvariantCulture);
            this.labelAngle.Content = double.Parse(resultLine[6], CultureInfo.InvariantCulture).ToString();
            this.labelResolution.Content = double.Parse(resultLine[5], CultureInfo.InvariantCulture).ToString();
            
            string actualRA = utilitaireASCOM.DegreesToHMS(AstrometryRA);
            this.textBoxResRAHH.Text = actualRA.Split(':')[0];
            this.textBoxResRAMM.Text = actualRA.Split(':')[1];
            this.textBoxResRASS.Text = actualRA.Split(':')[2];

            string actualDEC = utilitaireASCOM.DegreesToDMS(AstrometryDEC, ":", ":", ":");
            this.textBoxResDECdeg.Text = actualDEC.Split(':')[0];
            this.textBoxResDECmin.Text = actualDEC.Split(':')[1];
            this.textBoxResDECsec.Text = actualDEC.Split(':')[2];

            // Replaces the degree value with hours, for example 82.5 degrees gives "05:30:00" and
            // then 5.5.
            AstrometryRA = TimeSpan.Parse(actualRA).TotalHours; //en heures

        }

        private void DisplayCoordsAstrometryFromPSPW()
        {
            FileInfo fileinfo = new FileInfo(_astrometryImagePath);
            string file = System.IO.Path.ChangeExtension(fileinfo.Name, ".apm");
            string path = System.IO.Path.Combine(fileinfo.DirectoryName, file);
            if (!File.Exists(path))
            {
                // No result: Sync and Go to keep refusing, as before any solve.
                _astrometrySuccess = false;
                MessageBox.Show("Sorry, Astrometry failed");
                return;
            }
            string[] resultLine = File.ReadAllLines(path);
            string firstLine = resultLine[0];
            List<int> index = new List<int>();
            // Collects the position of every comma in the first line; each number spans two
            // comma-separated pieces, so the second comma ends RA and the fourth ends Dec.
            int x = 0;
            foreach(var ch in firstLine)
            {
                if (ch == ',') index.Add(x) ;
                x++;
            }

            StringBuilder builder;
            // Fewer than four commas means no usable position; the flag is cleared without any
            // message.
            if (index.Count < 4)
            {
                _astrometrySuccess = false;
                return;
            }
            else
            {
                builder = new StringBuilder(firstLine);
                // Marking the second and fourth commas turns "1,4399,0,3840,1" into
                // "1,4399|0,3840;1", which gives RA "1,4399" and Dec "0,3840" in radians.
                builder[index[1]] = '|';
                builder[index[3]] = ';';
                string afterChange = builder.ToString();
                string RAtoMove = afterChange.Split('|')[0];
                string DECtoMove = afterChange.Split('|')[1].Split(';')[0];
                // double.Parse uses the machine's culture, so the ',' inside each piece is taken
                // as a decimal separator only in a culture that uses ','; × 180/π converts radians
                // to degrees.
                double RAtoMoveDouble = 180 * double.Parse(RAtoMove) / Math.PI;
                double DECtoMoveDouble = 180 * double.Parse(DECtoMove) / Math.PI;
                
                string actualRA = utilitaireASCOM.DegreesToHMS(RAtoMoveDouble);
                this.textBoxResRAHH.Text = actualRA.Split(':')[0];
                this.textBoxResRAMM.Text = actualRA.Split(':')[1];
                this.textBoxResRASS.Text = actualRA.Split(':')[2];

                string actualDEC = utilitaireASCOM.DegreesToDMS(DECtoMoveDouble, ":", ":", ":");                
                this.textBoxResDECdeg.Text = actualDEC.Split(':')[0];
                this.textBoxResDECmin.Text = actualDEC.Split(':')[1];
                this.textBoxResDECsec.Text = actualDEC.Split(':')[2];
                
                AstrometryRA = TimeSpan.Parse(actualRA).TotalHours; //en heures
                AstrometryDEC = DECtoMoveDouble;
            }
            
            string secondLine = resultLine[1];
            index.Clear();
            x = 0;
            foreach (var ch in secondLine)
            {
                if (ch == ',') index.Add(x);
                x++;
            }
            builder.Clear();
            builder = new StringBuilder(secondLine);
            builder[index[1]] = '|';
            builder[index[3]] = ';';
            string afterChange2 = builder.ToString();
            string resol = afterChange2.Split('|')[0];
            string angleResult = afterChange2.Split('|')[1].Split(';')[0];

            this.labelResolution.Content = resol;
            this.labelAngle.Content = angleResult;
        }

        private void checkBoxTopMost_Checked(object sender, RoutedEventArgs e)
        {
            this.Topmost = true;
        }

        private void checkBoxTopMost_Unchecked(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
        }
        
        /// <summary>
        /// Shows the point's sky position after a good solve and its pixel position otherwise; like
        /// Go To, it works from the mount's current position.
        /// </summary>
        public void UpdatePointOfInterest()
        {
            if (_astrometrySuccess)
            {
                double RA;
                double DEC;
                DefinePointOfInterestCoordinates(this._pointOnImage, out RA, out DEC);
                this.labelPointCoordinates.Content = utilitaireASCOM.HoursToHMS(RA) + " " + utilitaireASCOM.DegreesToDMS(DEC, ":", ":", ":");
            }
            else this.labelPointCoordinates.Content = this._pointOnImage.ToString();
        }

        /// <summary>
        /// Saves the focal length to the config file on every text change, including the assignment
        /// in Window_Loaded; an empty or non-numeric entry is saved exactly as typed.
        /// </summary>
        private void textBoxFocalLength_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConfigurationManager.RefreshSection("appSettings");
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings["FOCAL_LENGTH"].Value = textBoxFocalLength.Text;
            configuration.AppSettings.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);
        }
        

    }

}

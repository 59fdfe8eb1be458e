/*
 * Runs a focusing sweep for an ASCOM camera and focuser from a WPF window: a background worker
 * takes up to twelve exposures, moves the focuser between them, and measures a square region
 * around a chosen reference star in each frame. The star position and the region bounds are set
 * from outside through UpdateRefStarCoordinates and UpdatePictureBoxRefStar, and must be in place
 * before Start, which checks them, moves the focuser out by four increments and launches the
 * worker. Each measurement becomes a FocusStep, and progress reports carry the step index back to
 * the UI thread, which draws a grey thumbnail of the region. Four exclusive modes decide the
 * moves: a fixed inward sweep that returns to the start, the same sweep ending at the largest
 * spread, a halving search, or FITS files handed to the external ASTAP program, whose exit code
 * gives the target position. On completion the steps are written to a text file and the chosen
 * mode's final move is made.
 */
using ASCOM.DriverAccess;
using ASCOM.Utilities;
using nom.tam.fits;
using nom.tam.util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Size = System.Drawing.Size;
using Image = System.Windows.Controls.Image;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour AutoFocusInterface.xaml
    /// </summary>
    public partial class AutoFocusInterface : Window
    {
        /// <summary>
        /// Owner window: it supplies the images path under which the ASTAP folder is built, and it
        /// is notified when this window closes.
        /// </summary>
        MainWindow MainWindow;
        Focuser MyFocuser;
        Camera MyCamera;
        /// <summary>
        /// Used here only for FITS header values; each header this sweep writes checks it for null
        /// and writes "not connected" instead.
        /// </summary>
        Telescope MyTelescope;

        /// <summary>
        /// Runs the exposure sweep off the UI thread; its DoWork, ProgressChanged and
        /// RunWorkerCompleted handlers are attached once, in Window_Loaded.
        /// </summary>
        BackgroundWorker backgroundWorkerFocus = new BackgroundWorker();
        /// <summary>
        /// Refreshes the focuser position box once a second on the UI thread, during a sweep as
        /// well as at rest.
        /// </summary>
        DispatcherTimer timer1 = new DispatcherTimer();
        /// <summary>
        /// ASCOM helper used only to format right ascension and declination for the FITS headers.
        /// </summary>
        Util utilitaireASCOM = new Util();

        /// <summary>
        /// Number of exposures in a sweep. It also sizes _bitmapsImages and drives
        /// ResetAllThumbnails, which index the twelve image and label controls, so it cannot grow
        /// past twelve without more controls.
        /// </summary>
        private int _totalStep = 12;
        /// <summary>
        /// Exposure length in whole seconds, parsed again from the duration box at each Start.
        /// </summary>
        private int _duration = 1;
        /// <summary>
        /// Half-width of the measured square: the region spans 2 × 60 = 120 pixels on each axis
        /// around the reference star.
        /// </summary>
        private int sizeROI = 60;
        /// <summary>
        /// These three counters guard RunWorkerCompleted: its error, cancel and success branches
        /// each act only while their counter is 0.
        /// </summary>
        private int countError;
        private int countSuccess;
        private int countCancel;
        /// <summary>
        /// Index of the step being taken. The worker loop starts from it, GetFocusStep stores it,
        /// and ReportProgress sends it in place of a percentage.
        /// </summary>
        private int _currentstep;
        /// <summary>
        /// Focuser increment in steps. The halving mode overwrites it as it narrows, which is why
        /// Start parses it again from the text box.
        /// </summary>
        private int _lastIncrementUsed;
        /// <summary>
        /// Focuser position when Start was pressed, before the outward offset; the twelve-step mode
        /// returns here at the end.
        /// </summary>
        private int _initPosition;
        /// <summary>
        /// "IN" or "OUT": the side of the last move. It is stored with each FocusStep and flipped
        /// by SwitchAndMove.
        /// </summary>
        private string _direction = "";
        /// <summary>
        /// Set at the start of a step and cleared at its end. A step that ends without an image
        /// leaves it set, and the next pass then takes the cancellation branch.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Frame measured by GetFocusStep and drawn by DisplayImageInPictureBox, indexed [x, y] as
        /// ASCOM image arrays are; colour frames arrive here reduced to their first plane.
        /// </summary>
        int[,] _imageMono;
        /// <summary>
        /// Colour frame as returned by the camera, indexed [x, y, plane]; the colour FITS writers
        /// read it.
        /// </summary>
        int[,,] _imageRGB;

        /// <summary>
        /// Reference star pixel coordinates in the camera frame. They stay fixed while
        /// checkBoxRefStar is ticked.
        /// </summary>
        public int starX = 0;
        public int starY = 0;
        /// <summary>
        /// Bounds of the measured square, half-open: x runs from ROIX1 to ROIX2 − 1.
        /// UpdatePictureBoxRefStar sets them, and GetFocusStep, the thumbnails and
        /// CheckRefStarCoordinates read them.
        /// </summary>
        int ROIX1;
        int ROIX2;
        int ROIY1;
        int ROIY2;
        // Stats Output
        double moyenne;
        /// <summary>
        /// Filled by each GetFocusStep call, which resets them first. Only the FocusStep it returns
        /// carries the values further.
        /// </summary>
        int sum;
        int countDarkPixels;
        int countPixel;
        int countPixelMax;
        double minsignal;

        // Focus Modes
        bool is12Steps;
        /// <summary>
        /// Copied from the mode check boxes at Start so the worker thread reads plain fields. The
        /// completion handler reads the check boxes themselves.
        /// </summary>
        bool isBestParams;
        bool isAstap;
        bool isConverge;

        // Convergence case
        bool isBlackPixelIncreased;
        /// <summary>
        /// Each compares the current FocusStep with the previous one in the halving mode.
        /// </summary>
        bool isVarianceIncreased;
        bool isWhitePixelDecreased;

        /// <summary>
        /// refStarBi holds the latest reference-star crop; thumbnailBi is the placeholder loaded
        /// once in Window_Loaded and shared by the reference view and all twelve slots.
        /// </summary>
        BitmapImage refStarBi = new BitmapImage();
        BitmapImage thumbnailBi = new BitmapImage();

        // Astap 
        int _astapId;
        /// <summary>
        /// _astapCalled stops the helper from being started twice in one run. _astapFocusPosition
        /// keeps its result, with 0 meaning no move.
        /// </summary>
        bool _astapCalled;
        int _astapFocusPosition;
        /// <summary>
        /// Focuser position at window load. Its digit count decides how much of ASTAP's exit code
        /// is read.
        /// </summary>
        int _currentFocus;

        /// <summary>
        /// Defaults only: SetRootFolder replaces both with paths under the main window's images
        /// folder at each Start. The [position] token becomes the focuser position when a frame is
        /// saved.
        /// </summary>
        string _rootAstapFolder = @".\Focusing\ASTAP";
        string _rootFilePath = @".\Focusing\ASTAP\[position].FITS";
        string _imageFileNameFITS = "";
        /// <summary>
        /// Fixed header values for the FITS files saved in ASTAP mode.
        /// </summary>
        string _objectName = "StarTest";
        string _filter = "ukn";
        string _imageType = "Light Frame";

        // Data
        List<FocusStep> _focusSteps;
        /// <summary>
        /// _bitmaps holds one thumbnail bitmap per displayed step, in step order. _bitmapsImages
        /// holds one BitmapImage per slot and is rebuilt each run, because a BitmapImage accepts
        /// only one initialisation.
        /// </summary>
        List<Bitmap> _bitmaps;
        List<BitmapImage> _bitmapsImages;
        /// <summary>
        /// UTC exposure start, taken just before StartExposure and written as DATE-OBS by every
        /// header writer.
        /// </summary>
        string _startCaptureDateForFITHdr;
        /// <summary>
        /// Exposure length reported by the driver, rounded to whole seconds and written as EXPTIME.
        /// It is 0 until the step's image is ready.
        /// </summary>
        double _effectiveDuration;

        // Abort
        private bool _isAcquisitionAborted;


        /// <summary>
        /// The twelve image and label controls of the sweep, indexed by step number.
        /// </summary>
        List<Image> _focusImages;
        List<Label> _focusLabels;

        /// <summary>
        /// Parameterless form: it leaves the devices and lists unset, so only the four-argument
        /// form prepares the window for a sweep.
        /// </summary>
        public AutoFocusInterface()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the three devices and the owner window, then binds the twelve image and label
        /// controls to step slots. GetFocusStep, the thumbnails and the FITS headers all read these
        /// devices later.
        /// </summary>
        public AutoFocusInterface(Focuser focuser, Camera camera, Telescope telescope, MainWindow mainWindow)
        {
            InitializeComponent();

            this.MainWindow = mainWindow;
            MyCamera = camera;
            MyTelescope = telescope;
            MyFocuser = focuser;
            _focusSteps = new List<FocusStep>();
            _bitmaps = new List<Bitmap>();

            // List order is the on-screen step order: thumbnail p goes to _focusImages[p], and its
            // focuser position goes to _focusLabels[p].
            _focusImages = new List<Image>
            {
                image1,
                image2,
                image3,
                image4,
                image5,
                image6,
                image7,
                image8,
                image9,
                image10,
                image11,
                image12,
            };

            _focusLabels = new List<Label>
            {
                labelStar1,
                labelStar2,
                labelStar3,
                labelStar4,
                labelStar5,
                labelStar6,
                labelStar7,
                labelStar8,
                labelStar9,
                labelStar10,
                labelStar11,
                labelStar12,
            };

            // Creates the first set of twelve empty BitmapImages. Start makes a fresh set for each
            // run.
            FeedBitmapImageList();
        }

        /// <summary>
        /// Fills _bitmapsImages with one uninitialised BitmapImage per step. Fresh objects are
        /// needed each run because DisplayThumbail calls BeginInit on them, and a BitmapImage can
        /// be initialised once.
        /// </summary>
        private void FeedBitmapImageList()
        {
            _bitmapsImages = new List<BitmapImage>();

            for (int i = 0; i < _totalStep; i++)
            {
                _bitmapsImages.Add(new BitmapImage());
            }
        }

        /// <summary>
        /// Stops the position timer so it no longer queries the focuser, then notifies the main
        /// window through killAutoFocusInterface.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            timer1.Stop();
            MainWindow.killAutoFocusInterface();
        }

        /// <summary>
        /// Wires the worker and the timer once for the life of the window. It also records the
        /// focuser position as _currentFocus, whose digit count later decides how ASTAP's exit code
        /// is parsed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            backgroundWorkerFocus.WorkerReportsProgress = true;
            backgroundWorkerFocus.WorkerSupportsCancellation = true;
            backgroundWorkerFocus.DoWork += new DoWorkEventHandler(backgroundWorkerFocus_DoWork);
            backgroundWorkerFocus.ProgressChanged += new ProgressChangedEventHandler(backgroundWorkerFocus_ProgressChanged);
            backgroundWorkerFocus.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFocus_RunWorkerCompleted);

            timer1.Tick += new EventHandler(timer1_Tick);
            // TimeSpan(0, 0, 1) is one second.
            timer1.Interval = new TimeSpan(0, 0, 1);
            timer1.Start();

            textBoxExpectedFocusPosition.Text = MyFocuser.Position.ToString();
            _currentFocus = MyFocuser.Position;

            thumbnailBi.BeginInit();
            // Loaded once here; the same instance is reused whenever the reference view or the
            // step slots are reset.
            thumbnailBi.UriSource = new Uri("LocalImages/default.bmp", UriKind.Relative);
            thumbnailBi.EndInit();

            ResetRefImage();
            ResetAllThumbnails();
        }

        /// <summary>
        /// Puts the shared placeholder back in the reference-star view.
        /// </summary>
        private void ResetRefImage()
        {
            imageRefStar.Source = thumbnailBi;
            imageRefStar.Stretch = Stretch.Uniform;
        }

        /// <summary>
        /// Restores the placeholder image and the "--" label in every step slot. Start calls it
        /// before a new sweep so that old thumbnails do not stay on screen.
        /// </summary>
        private void ResetAllThumbnails()
        {
            for (int i = 0; i < _totalStep; i++)
            {
                _focusImages[i].Source = thumbnailBi;
                _focusImages[i].Stretch = Stretch.Uniform;
                _focusLabels[i].Content = "--";
            }
        }

        /// <summary>
        /// Runs on the UI thread once a second, so reading the focuser here needs no dispatching.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            textBoxFocuserPosition.Text = MyFocuser.Position.ToString();
        }

        /// <summary>
        /// Called from outside this window with the chosen star's pixel position. While
        /// checkBoxRefStar is ticked the call is ignored, which keeps the current star fixed.
        /// </summary>
        public void UpdateRefStarCoordinates(int X, int Y)
        {
            if (checkBoxRefStar.IsChecked.Value)
            {
                return;
            }

            starX = X;
            starY = Y;
        }

        /// <summary>
        /// Crops a 120 × 120 square around starX, starY from the given image and shows it as the
        /// reference star. It also sets the ROI bounds used by GetFocusStep and the thumbnails, so
        /// it must run after UpdateRefStarCoordinates and before Start. The cast requires the image
        /// to be a Bitmap.
        /// </summary>
        public void UpdatePictureBoxRefStar(System.Drawing.Image displayedBitmap)
        {
            if (checkBoxRefStar.IsChecked.Value)
            {
                return;
            }

            // 2 × 60 = 120 pixels on each side, matching the half-open ROI range below.
            Bitmap ImageCropped = new Bitmap(2 * sizeROI, 2 * sizeROI);
            Bitmap snapShot;

            snapShot = (Bitmap)displayedBitmap;


            // For a star at (500, 300), ROIX1 is 440, ROIX2 560, ROIY1 240 and ROIY2 360. The
            // bounds are stored even when the check below rejects them, and Start runs the same
            // check, so a rejected star also blocks Start.
            ROIX1 = starX - sizeROI;
            ROIX2 = starX + sizeROI;
            ROIY1 = starY - sizeROI;
            ROIY2 = starY + sizeROI;

            if (!CheckRefStarCoordinates())
            {
                MessageBox.Show("Star at field border, please select another one");
                return;
            }

            // Copies pixel by pixel with GetPixel and SetPixel. x and y are shifted by the ROI
            // origin so the crop starts at (0, 0).
            for (int x = ROIX1; x < ROIX2; x++)
            {
                for (int y = ROIY1; y < ROIY2; y++)
                {
                    System.Drawing.Color Pix = snapShot.GetPixel(x, y);
                    int pixR = Pix.R;
                    int pixG = Pix.G;
                    int pixB = Pix.B;
                    // FromArgb with three components gives an opaque colour, so any alpha in the
                    // source is dropped.
                    ImageCropped.SetPixel(x - ROIX1, y - ROIY1, System.Drawing.Color.FromArgb(pixR, pixG, pixB));
                }
            }

            // A new BitmapImage is made on each call, because an initialised one cannot be set up
            // again.
            refStarBi = new BitmapImage();
            refStarBi.BeginInit();

            // The crop is encoded as BMP into memory and handed to WPF as a stream. The seek back
            // to 0 lets the decoder read from the first byte.
            MemoryStream ms = new MemoryStream();
            ImageCropped.Save(ms, ImageFormat.Bmp);
            ms.Seek(0, SeekOrigin.Begin);

            refStarBi.StreamSource = ms;
            refStarBi.EndInit();
            // The GDI+ bitmap is released once EndInit has read the BMP from the stream. The
            // BitmapImage works from the stream and not from the Bitmap.
            ImageCropped.Dispose();

            imageRefStar.Source = refStarBi;
            imageRefStar.Stretch = Stretch.Uniform;
            ms = null;
        }

        /// <summary>
        /// Rejects a square that touches or crosses the sensor edge. ROIX1 must be at least 2 and
        /// ROIX2 at most CameraXSize − 1. With a 1000-pixel-wide sensor, the star's x must
        /// therefore lie in 62..939, and the same rule applies on y.
        /// </summary>
        private bool CheckRefStarCoordinates()
        {
            if (ROIX1 <= 1 || ROIX2 >= MyCamera.CameraXSize || ROIY1 <= 1 || ROIY2 >= MyCamera.CameraYSize)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the mode and busy state, clears the previous results, then parses the inputs and
        /// checks the star before moving the focuser. A return after the cleanup block leaves the
        /// display cleared but the focuser where it was.
        /// </summary>
        private void buttonStartAutoFocus_Click(object sender, RoutedEventArgs e)
        {
            // MoreThanOneCheckBox returns the number of ticked modes. Exactly one is required, so
            // having none ticked also stops here.
            if (MoreThanOneCheckBox() != 1)
            {
                MessageBox.Show("One Focusing option is required");
                return;
            }

            // A running sweep keeps its mode, data and focuser moves.
            if (backgroundWorkerFocus.IsBusy)
            {
                MessageBox.Show("Focus Module is busy, try to close/open the windows");
                return;
            }

            // The worker reads these copies rather than the check boxes, since it runs off the UI
            // thread.
            is12Steps = (bool)checkBox12steps.IsChecked;
            isBestParams = (bool)checkBoxBestParams.IsChecked;
            isAstap = (bool)checkBoxASTAP.IsChecked;
            isConverge = (bool)checkBoxDicho.IsChecked;

            int newFocus = MyFocuser.Position;

            // Cleanup
            foreach (Bitmap bitmap in _bitmaps)
            {
                // Each thumbnail Bitmap is disposed before the list is cleared, because Bitmap
                // holds GDI+ resources.
                bitmap.Dispose();
            }
            _bitmaps.Clear();
            _focusSteps.Clear();
            ResetAllThumbnails();
            // Cleared and refilled with new objects, since DisplayThumbail already initialised the
            // previous ones.
            _bitmapsImages.Clear();
            FeedBitmapImageList();

            // The folder is rebuilt from MainWindow._imagesPath on every Start, so a change of
            // images path applies to the next run.
            SetRootFolder();
            ManageASTAPFolder();


            try
            {
                // int.Parse throws on empty or non-numeric text and on values outside the int
                // range. Such a failure is reported and nothing moves. Zero or negative values
                // pass this check.
                _lastIncrementUsed = int.Parse(textBoxFocusingStep.Text);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Please verify focusing step value");
                return;
            }

            // Checks the ROI stored by the last UpdatePictureBoxRefStar call. If no star has been
            // selected yet, ROIX1 is still 0 and the check fails.
            if (!CheckRefStarCoordinates())
            {
                MessageBox.Show("Star at field border, please select another one");
                return;
            }

            try
            {
                // Duration is in whole seconds; the worker sleeps this many one-second slices
                // before polling ImageReady.
                _duration = int.Parse(textBoxDuration.Text);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Please verify duration value");
                return;
            }

            // The focuser moves only once every value has been checked.
            _initPosition = MyFocuser.Position;
            // The sweep starts four increments outward. From 10000 with a step of 100 it starts at
            // 10400, and in the fixed modes frame k is taken at 10400 − 100k, ending at 9300 for k
            // = 11, with one more inward move after that frame.
            newFocus = MyFocuser.Position + 4 * _lastIncrementUsed;
            MyFocuser.Move(newFocus);

            // The worker loop starts from _currentstep, so it must be zeroed before
            // RunWorkerAsync.
            _currentstep = 0;

            // Old FITS files are deleted because CreateArguments passes every FITS file in the
            // folder to ASTAP.
            ClearAstapFolder();

            _astapCalled = false;
            _isBusy = false;
            countError = 0;
            countCancel = 0;
            countSuccess = 0;
            // RunWorkerAsync returns at once; the worker waits for the focuser to stop moving
            // before its first exposure.
            backgroundWorkerFocus.RunWorkerAsync();

            buttonStartAutoFocus.Background = System.Windows.Media.Brushes.Lime;
            // Reset for the new run; Stop sets it so that the worker's exposure wait ends early.
            _isAcquisitionAborted = false;
        }

        /// <summary>
        /// Stops the exposure, asks the worker to cancel and sets the abort flag. If a further step
        /// is due, the worker loop then sets e.Cancel and the completion handler takes its
        /// cancelled branch. The button colour is reset even when nothing was running.
        /// </summary>
        private void buttonStopAutoFocus_Click(object sender, RoutedEventArgs e)
        {
            if (backgroundWorkerFocus.IsBusy)
            {
                MyCamera.StopExposure();
                backgroundWorkerFocus.CancelAsync();
                _isAcquisitionAborted = true;
            }

            buttonStartAutoFocus.Background = System.Windows.Media.Brushes.LightGray;
        }

        /// <summary>
        /// Counts how many of the four mode boxes are ticked; Start accepts only a count of one.
        /// </summary>
        private int MoreThanOneCheckBox()
        {
            int n = 0;

            if (checkBox12steps.IsChecked.Value == true)
            {
                n++;
            }
            if (checkBoxASTAP.IsChecked.Value == true)
            {
                n++;
            }
            if (checkBoxDicho.IsChecked.Value == true)
            {
                n++;
            }
            if (checkBoxBestParams.IsChecked.Value == true)
            {
                n++;
            }

            return n;
        }

        #region ... Methods

        /// <summary>
        /// Deletes every file matching *.FITS in the ASTAP folder. ManageASTAPFolder must have
        /// created the folder first, because GetFiles throws DirectoryNotFoundException for a
        /// missing directory.
        /// </summary>
        private void ClearAstapFolder()
        {
            DirectoryInfo theFolder = new DirectoryInfo(_rootAstapFolder);

            foreach (FileInfo file in theFolder.GetFiles("*.FITS"))
            {
                File.Delete(file.FullName);
            }
        }

        /// <summary>
        /// Derives the folder and the file-name template from the main window's images path. DoWork
        /// replaces the "[position]" token for each saved frame.
        /// </summary>
        private void SetRootFolder()
        {
            _rootAstapFolder = Path.Combine(MainWindow._imagesPath, "ASTAP");
            _rootFilePath = Path.Combine(_rootAstapFolder, @"[position].FITS");

        }

        /// <summary>
        /// Creates the folder if it is missing. ClearAstapFolder, the FITS writers and
        /// CreateArguments all depend on it.
        /// </summary>
        private void ManageASTAPFolder()
        {
            if (!Directory.Exists(_rootAstapFolder))
            {
                Directory.CreateDirectory(_rootAstapFolder);
            }
        }


        /// <summary>
        /// Maps MaxADU to a bit depth only on exact matches, as the main window does: 16383 or
        /// 16384 gives 14. Any other value falls back to 8.
        /// </summary>
        private int GetBitPerSample()
        {
            int maxADU = MyCamera.MaxADU;
            if (maxADU == 255)
                return 8;
            else if (maxADU == 4095)
                return 12;
            else if (maxADU == 16384 || maxADU == 16383)
                return 14;
            else if (maxADU == 65535)
                return 16;
            else
                return 8;
        }

        /// <summary>
        /// Reverses the direction of travel and moves by the increment: after "IN" it moves outward
        /// (+), otherwise inward (−). The empty starting direction does not count as "IN", so a
        /// first call moves inward.
        /// </summary>
        private void SwitchAndMove(int increment)
        {
            if (_direction == "IN")
            {
                _direction = "OUT";
                MyFocuser.Move(MyFocuser.Position + increment);
            }
            else
            {
                _direction = "IN";
                MyFocuser.Move(MyFocuser.Position - increment);
            }
        }

        /// <summary>
        /// Measures focus inside the ROI. A pixel counts as bright when it exceeds 1.5 times the
        /// minimum of the whole frame; the rest count as dark. It returns the bright and dark
        /// counts, the bright pixels' sum and mean, and their spread, tagged with the focuser
        /// position, step and direction.
        /// </summary>
        private FocusStep GetFocusStep(int[,] imageMono)
        {
            moyenne = 0.0;
            sum = 0;
            countDarkPixels = 0;
            countPixel = 0;
            countPixelMax = 0;
            // Cast<int>() flattens the 2-D array, so Min scans the whole frame, not just the ROI.
            // With a frame minimum of 400 the threshold is 600, and a pixel of exactly 600 still
            // counts as dark.
            minsignal = 1.5 * imageMono.Cast<int>().Min();

            // The ROI is 120 × 120, so countPixel ends at 14 400, which equals countPixelMax +
            // countDarkPixels.
            for (int x = ROIX1; x < ROIX2; x++)
            {
                for (int y = ROIY1; y < ROIY2; y++)
                {
                    countPixel++;
                    if (imageMono[x, y] > minsignal)
                    {
                        sum += imageMono[x, y];
                        countPixelMax++;
                    }
                    else
                    {
                        countDarkPixels++;
                    }
                }
            }

            // With no bright pixels the mean and the spread are both reported as 0, which avoids
            // dividing by zero.
            if (countPixelMax == 0)
            {
                moyenne = 0.0;
            }
            else
            {
                // Mean of the bright pixels, rounded to two decimals; the spread below is measured
                // from this rounded value.
                moyenne = System.Math.Round(1.0 * sum / countPixelMax, 2);
            }

            double carre = 0.0;
            double var_double = 0.0;

            // Second pass over the same pixels: it sums the squared distances from the mean, for
            // bright pixels only.
            for (int x = ROIX1; x < ROIX2; x++)
            {
                for (int y = ROIY1; y < ROIY2; y++)
                {
                    if (imageMono[x, y] > minsignal)
                        carre += System.Math.Pow(imageMono[x, y] - moyenne, 2);
                }
            }

            if (countPixelMax == 0)
            {
                var_double = 0.0;
            }
            else
            {
                // Square root of the mean squared distance, which is the population standard
                // deviation, passed as the last FocusStep argument. Bright values 1000, 1200 and
                // 1400 give a mean of 1200, a sum of squares of 80 000, and sqrt(80 000 / 3) ≈
                // 163.3.
                var_double = (System.Math.Sqrt(carre / countPixelMax));
            }

            // The focuser position is read now, before DoWork makes the step's move, so it is the
            // position at which the frame was taken.
            return new FocusStep(MyFocuser.Position, _currentstep, _direction, countDarkPixels, countPixelMax, sum, moyenne, var_double);
        }
        #endregion


        /// <summary>
        /// Runs on the worker thread. For each step it waits for the focuser to settle, exposes,
        /// measures the frame, reports the step index, optionally saves a FITS file, and moves the
        /// focuser according to the mode. ASTAP mode then calls the external helper. The halving
        /// mode can end early with a plain return, which completes as a success.
        /// </summary>
        private void backgroundWorkerFocus_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts at _currentstep, which Start zeroes, and runs at most _totalStep (12)
            // exposures.
            for (int i = _currentstep; i < _totalStep; i++)
            {
                // Cancellation is checked once per step here, and again in the image wait below.
                if (!backgroundWorkerFocus.CancellationPending)
                {
                    // _isBusy is false at the start of each normal step. It stays true only after
                    // a step without an image, and in that case the cancellation branch is reached
                    // first.
                    if (!_isBusy)
                    {
                        _isBusy = true;
                        _effectiveDuration = 0;

                        // The focuser's Move may return while it still runs: the exposure starts
                        // once it stands at its new position.
                        while (MyFocuser.IsMoving)
                        {
                            Thread.Sleep(100);
                        }
                        // FITS dates are written yyyy-mm-ddThh:mm:ss, whatever the culture.
                        _startCaptureDateForFITHdr = System.DateTime.Now.ToUniversalTime().ToString("s");

                        // The second argument true requests a light frame.
                        MyCamera.StartExposure(_duration, true);

                        int j = 0;
                        // Sleeps for the nominal exposure in one-second slices so that Stop can
                        // cut the wait short.
                        for (j = 0; j < _duration; j++)
                        {
                            // Set by Stop on the UI thread; breaking here skips the rest of the
                            // nominal exposure time.
                            if (_isAcquisitionAborted)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }

                        // Stop may leave the driver with no image: the wait then ends with the
                        // cancellation, which the next step reports.
                        while (!MyCamera.ImageReady && !backgroundWorkerFocus.CancellationPending)
                        {
                            Thread.Sleep(1000);
                        }

                        // If the wait ended on cancellation without an image, this step records
                        // nothing and the loop stops at its next check.
                        if (MyCamera.ImageReady)
                        {
                            // LastExposureDuration is the driver's actual exposure length, rounded
                            // to whole seconds for the EXPTIME header.
                            _effectiveDuration = Math.Round(MyCamera.LastExposureDuration, 0);
                            // SensorType is compared by its enum name. A sensor type other than
                            // Color, Monochrome or RGGB adds no FocusStep and no progress report
                            // for the step.
                            if (MyCamera.SensorType.ToString() == "Color")
                            {
                                _imageRGB = (int[,,])MyCamera.ImageArray;
                                // Only the first colour plane is measured; SimplifyRGBToMono also
                                // leaves it in _imageMono for the thumbnail.
                                _imageMono = SimplifyRGBToMono(_imageRGB);
                                _focusSteps.Add(GetFocusStep(_imageMono));
                                // ReportProgress posts the step index to the UI thread, and
                                // ProgressChanged uses it as the thumbnail slot.
                                backgroundWorkerFocus.ReportProgress(_currentstep);
                            }

                            if (MyCamera.SensorType.ToString() == "Monochrome" || MyCamera.SensorType.ToString() == "RGGB")
                            {
                                _imageMono = (int[,])MyCamera.ImageArray;
                                _focusSteps.Add(GetFocusStep(_imageMono));
                                backgroundWorkerFocus.ReportProgress(_currentstep);
                            }

                            // The halving mode indexes _focusSteps by _currentstep, so it needs
                            // exactly one FocusStep per step. That holds for the three sensor
                            // types handled above.
                            if (isConverge)
                            {
                                // At step 0 there is no previous frame to compare, so the focuser
                                // takes one inward increment and the direction is set to "IN".
                                if (_currentstep == 0)
                                {
                                    MyFocuser.Move(MyFocuser.Position - _lastIncrementUsed);
                                    _direction = "IN";
                                }
                                else
                                {
                                    // If any of the three comparisons is true, the direction and
                                    // increment stay as they are. Only when all three are false is
                                    // the increment halved and the direction reversed.
                                    isBlackPixelIncreased = _focusSteps[_currentstep]._blackPixel > _focusSteps[_currentstep - 1]._blackPixel;
                                    isVarianceIncreased = _focusSteps[_currentstep]._variance > _focusSteps[_currentstep - 1]._variance;
                                    isWhitePixelDecreased = _focusSteps[_currentstep]._whitePixel < _focusSteps[_currentstep - 1]._whitePixel;

                                    // Example with a step of 100: frame 1, taken at 10300, has no
                                    // more dark pixels, no larger spread and no fewer bright
                                    // pixels than frame 0. So the increment becomes 50, and
                                    // SwitchAndMove turns "IN" into "OUT" and moves to 10350.
                                    if (isBlackPixelIncreased || isVarianceIncreased || isWhitePixelDecreased)
                                    {
                                        // By now _direction is "IN" or "OUT", set at step 0 or by
                                        // SwitchAndMove, so exactly one of these two moves is
                                        // made.
                                        if (_direction == "IN")
                                        {
                                            MyFocuser.Move(MyFocuser.Position - _lastIncrementUsed);
                                        }
                                        if (_direction == "OUT")
                                        {
                                            MyFocuser.Move(MyFocuser.Position + _lastIncrementUsed);
                                        }
                                    }
                                    else
                                    {
                                        // Integer division: starting from 100 the increments
                                        // run 50, 25, 12, 6, 3, 1, and the loop stops at 1.
                                        int newIncrement = _lastIncrementUsed / 2;
                                        // The halved value is kept, so later repeats in the same
                                        // direction use the smaller step.
                                        _lastIncrementUsed = newIncrement;
                                        SwitchAndMove(newIncrement);

                                        if (newIncrement <= 1)
                                        {
                                            // Ends the sweep once the increment reaches 1 or less,
                                            // after the move by that increment has been issued.
                                            // The completion handler makes no further move in this
                                            // mode.
                                            return;
                                        }
                                    }
                                }
                            }

                            // Fixed sweep modes: one inward increment after each frame.
                            if (is12Steps || isBestParams)
                            {
                                MyFocuser.Move(MyFocuser.Position - _lastIncrementUsed);
                                _direction = "IN";
                            }

                            if (isAstap)
                            {
                                // Names the file after the current position, for example
                                // 10400.FITS in the ASTAP folder. It is named before the move
                                // below, so it carries the exposure position.
                                _imageFileNameFITS = _rootFilePath.Replace("[position]", MyFocuser.Position.ToString());

                                if (MyCamera.SensorType.ToString() == "Color")
                                {
                                    // The colour writers read _imageRGB, so the field is filled
                                    // here before they are called.
                                    _imageRGB = (int[,,])MyCamera.ImageArray;

                                    // 12, 14 and 16-bit colour all go through the 16-bit writer.
                                    if (GetBitPerSample() == 16 || GetBitPerSample() == 14 || GetBitPerSample() == 12)
                                    {
                                        Create_FITS_RGB_Image16bits();
                                    }
                                    // GetBitPerSample also returns 8 for an unrecognised MaxADU,
                                    // so such colour frames go through the byte writer.
                                    if (GetBitPerSample() == 8)
                                    {
                                        Create_FITS_RGB_Image8bits();
                                    }
                                }

                                if (MyCamera.SensorType.ToString() == "Monochrome")
                                {
                                    // The mono writers read _imageMono; the same bit-depth
                                    // selection as for colour follows.
                                    _imageMono = (int[,])MyCamera.ImageArray;

                                    if (GetBitPerSample() == 16 || GetBitPerSample() == 14 || GetBitPerSample() == 12)
                                    {
                                        Create_FITS_Mono_Image16bits();
                                    }
                                    if (GetBitPerSample() == 8)
                                    {
                                        Create_FITS_Mono_Image8bits();
                                    }
                                }

                                if (MyCamera.SensorType.ToString() == "RGGB")
                                {
                                    _imageMono = (int[,])MyCamera.ImageArray;
                                    // Bayer frames are written as 16-bit mono data with a BAYERPAT
                                    // keyword, whatever MaxADU reports.
                                    Create_FITS_RGGB_Image16bits();
                                }

                                // The move comes after the file is written, so FOCUSPOS in the
                                // header holds the exposure position.
                                MyFocuser.Move(MyFocuser.Position - _lastIncrementUsed);
                                _direction = "IN";
                            }

                            // Reached only when an image arrived; it advances the step and frees
                            // the next pass.
                            _currentstep++;
                            _isBusy = false;
                        }
                    }
                }
                else
                {
                    // Setting e.Cancel makes RunWorkerCompleted report Cancelled, and that branch
                    // writes the steps measured so far.
                    e.Cancel = true;
                    return;
                }
            }

            // Skipped after a cancel. The helper blocks this worker thread for up to about five
            // minutes, so RunWorkerCompleted runs only after ASTAP ends or is stopped.
            if (!backgroundWorkerFocus.CancellationPending && isAstap && !_astapCalled)
            {
                _astapFocusPosition = CallAstapFocusHelper();
                _astapCalled = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread. The value is the step index, not a percentage, and it selects
        /// both the FocusStep and the thumbnail slot.
        /// </summary>
        private void backgroundWorkerFocus_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int position = e.ProgressPercentage;
            // The worker sends only indexes below _totalStep, so this check passes for slots 0 to
            // 11.
            if (position < 20)
            {
                DisplayImageInPictureBox(position, _focusSteps[position]);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker ends. The final moves read the check boxes as
        /// they are now, not the copies taken at Start.
        /// </summary>
        private void backgroundWorkerFocus_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // The counters are reset at each Start, so each branch acts once per run. That
                // includes the final focuser move on success.
                if (countError == 0)
                {
                    System.Windows.MessageBox.Show("Oups something went wrong...Auto Focus failed");
                    countError++;
                }
            }
            else if (e.Cancelled)
            {
                if (countCancel == 0)
                {
                    System.Windows.MessageBox.Show("Auto Focus canceled");
                    countCancel++;
                    // Steps measured before the cancel are still written to focus.txt.
                    WriteAllSteps();
                }
            }
            else
            {
                if (countSuccess == 0)
                {
                    System.Windows.MessageBox.Show("Auto Focus complete");
                    countSuccess++;

                    WriteAllSteps();

                    // The twelve-step mode sweeps for display only, then returns to the position
                    // held before the outward offset.
                    if ((bool)checkBox12steps.IsChecked)
                    {
                        MovetoInitialPosition();
                    }

                    // Moves to the step with the largest spread; see MoveToBestVariance.
                    if ((bool)checkBoxBestParams.IsChecked)
                    {
                        MoveToBestVariance();
                    }

                    if ((bool)checkBoxASTAP.IsChecked)
                    {
                        // 0 is the helper's no-result value, coming from a timeout or a zero exit
                        // code, so no move is made.
                        if (_astapFocusPosition != 0)
                        {
                            MyFocuser.Move(_astapFocusPosition);
                            textBoxExpectedFocusPosition.Text = _astapFocusPosition.ToString();
                        }
                        _astapCalled = false;
                    }
                }
            }

            // Reset on every outcome, as Stop also does.
            buttonStartAutoFocus.Background = System.Windows.Media.Brushes.LightGray;
        }

        #region ... Methods

        /// <summary>
        /// Starts the external program named by the "ASTAP" app setting with one -focusN argument
        /// per FITS file, waits for it to exit, and turns its exit code into a focuser position. It
        /// runs on the worker thread, so the window stays responsive during the wait.
        /// </summary>
        private int CallAstapFocusHelper()
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            // With UseShellExecute false, FileName must name the executable itself.
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // AppSettings.Get returns null for a missing key. Process.Start then throws, and the
            // exception reaches RunWorkerCompleted as an error.
            startInfo.FileName = ConfigurationManager.AppSettings.Get("ASTAP");
            startInfo.Arguments = CreateArguments();

            process.StartInfo = startInfo;
            process.Start();
            _astapId = process.Id;

            int count = 0;
            while (!process.HasExited)
            {
                // The wait is at most 300 one-second polls, about five minutes. After that the
                // process is stopped and 0 is returned. A return of 0 means no move is made on
                // completion.
                if (count == 300)
                {
                    process.Kill();
                    return 0;
                }
                Thread.Sleep(1000);
                count++;
            }

            if (process.HasExited && process.ExitCode != 0)
            {
                // Keeps as many leading digits of the exit code as _currentFocus has. With
                // _currentFocus 10000 (five digits), an exit code of 1023456 gives "10234", so
                // 10234. A code with fewer digits than that makes Substring throw, which ends the
                // worker with an error.
                int size = _currentFocus.ToString().Length;
                return int.Parse(process.ExitCode.ToString().Substring(0, size));
            }
            return 0;
        }

        /// <summary>
        /// Builds a string like ' -focus1 "path1" -focus2 "path2"', numbered in the order GetFiles
        /// returns, which is not guaranteed to be sorted. The same string is written to call.txt,
        /// whose extension keeps it out of the *.FITS search.
        /// </summary>
        private string CreateArguments()
        {
            StringBuilder myArguments = new StringBuilder();

            var focusFolder = new DirectoryInfo(_rootAstapFolder);
            FileInfo[] files = focusFolder.GetFiles("*.FITS");

            for (int i = 0; i < files.Count(); i++)
            {
                myArguments.Append(" ");
                myArguments.Append("-focus" + (i + 1));
                myArguments.Append(" ");
                myArguments.Append("\"" + files[i].FullName + "\"");
            }

            File.WriteAllText(Path.Combine(_rootAstapFolder, "call.txt"), myArguments.ToString());

            return myArguments.ToString();
        }

        /// <summary>
        /// Returns to the position read at Start, before the four-increment outward move.
        /// </summary>
        private void MovetoInitialPosition()
        {
            MyFocuser.Move(_initPosition);
        }

        /// <summary>
        /// Keeps only plane 0 of an [x, y, plane] colour array, so colour frames are measured on
        /// their first channel. The result is stored in _imageMono as well as returned.
        /// </summary>
        private int[,] SimplifyRGBToMono(int[,,] image)
        {
            _imageMono = new int[image.GetLength(0), image.GetLength(1)];

            for (int i = 0; i < image.GetLength(0); i++)
            {
                for (int j = 0; j < image.GetLength(1); j++)
                {
                    _imageMono[i, j] = image[i, j, 0];
                }
            }
            return _imageMono;
        }

        /// <summary>
        /// Writes one line per FocusStep, in step order, using FocusStep.ToString, and overwrites
        /// the file each run. The path is relative to the working directory, and the Focusing
        /// folder must already exist because WriteAllText creates no directories.
        /// </summary>
        private void WriteAllSteps()
        {
            var sb = new StringBuilder();

            foreach (FocusStep fs in _focusSteps)
            {
                sb.AppendLine(fs.ToString());

            }
            File.WriteAllText(@".\Focusing\focus.txt", sb.ToString());
        }

        /// <summary>
        /// Moves to the step with the largest _variance. The search starts from a step whose
        /// _variance is 0, and the comparison is strict, so among equal maxima the earliest step
        /// wins.
        /// </summary>
        private void MoveToBestVariance()
        {
            FocusStep myFocus = new FocusStep() { _variance = 0.0 };

            foreach (FocusStep fs in _focusSteps)
            {
                if (myFocus._variance < fs._variance)
                {
                    myFocus = fs;
                }
            }

            MyFocuser.Move(myFocus._position);
        }


        #endregion

        #region ... FITS creation

        /// <summary>
        /// Writes _imageMono as one 16-bit FITS image with Bayer header keywords to
        /// _imageFileNameFITS. The data comes from ConvertImageArrayMono16bits, and the using block
        /// closes the file after Write.
        /// </summary>
        private void Create_FITS_RGGB_Image16bits()
        {
            object dataCube;

            dataCube = ConvertImageArrayMono16bits(_imageMono);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(dataCube);
            Header myHeader = myHDU.Header;

            EditHeaderRGGB16bits(_imageMono, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        /// <summary>
        /// Header for the Bayer writer. NAXIS1 is the array's first dimension (x) and NAXIS2 its
        /// second (y), which matches the [row][column] layout produced by
        /// ConvertImageArrayMono16bits.
        /// </summary>
        private void EditHeaderRGGB16bits(int[,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", 16, "number of bits per data pixel");
            hdr.AddValue("NAXIS", 2, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            // The sensor type name, "RGGB" on this path, is written as the Bayer pattern.
            hdr.AddValue("BAYERPAT", MyCamera.SensorType.ToString(), "Sensor Bayer pattern");
            // BZERO 32768 with BITPIX 16 restores the unsigned values that the converter shifted
            // down: a stored −31768 reads back as 1000.
            hdr.AddValue("BZERO", 32768.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            // A blank object name falls back to "ukn".
            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            // If reading ElectronsPerADU throws, EGAIN is left out and the rest of the header is
            // still written.
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", _imageType, "The type of image");
            // HoursToHMS and DegreesToDMS give colon-separated fields; the colons are replaced by
            // spaces in both keywords.
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            // The position is read when the header is built, which in DoWork is before the step's
            // move.
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position : 0, "Focuser position in steps, if focuser is connected");
        }

        /// <summary>
        /// Same as the Bayer writer but with EditHeaderMono16bits. That header adds no SIMPLE,
        /// BITPIX or NAXIS cards, so those stay as MakeHDU created them from the short[][] data.
        /// </summary>
        private void Create_FITS_Mono_Image16bits()
        {
            object value;

            value = ConvertImageArrayMono16bits(_imageMono);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(value);
            Header myHeader = myHDU.Header;

            EditHeaderMono16bits(_imageMono, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        private void Create_FITS_Mono_Image12bits()
        {
            object value;

            value = ConvertImageArrayMono16bits(_imageMono);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(value);
            Header myHeader = myHDU.Header;

            EditHeaderMono12bits(_imageMono, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        /// <summary>
        /// Byte variant for 8-bit mono frames: the data comes from ConvertImageArrayMono8bits and
        /// the header uses BZERO 0.
        /// </summary>
        private void Create_FITS_Mono_Image8bits()
        {
            object value;

            value = ConvertImageArrayMono8bits(_imageMono);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(value);
            Header myHeader = myHDU.Header;

            EditHeaderMono8bits(_imageMono, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        /// <summary>
        /// Colour byte variant: three planes of byte rows from ConvertImageArrayRGB8bits.
        /// </summary>
        private void Create_FITS_RGB_Image8bits()
        {
            object dataCube;
            dataCube = ConvertImageArrayRGB8bits(_imageRGB);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(dataCube);
            Header myHeader = myHDU.Header;

            EditHeaderRGB8bits(_imageRGB, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        /// <summary>
        /// Colour 16-bit variant, used for 12-, 14- and 16-bit colour frames.
        /// </summary>
        private void Create_FITS_RGB_Image16bits()
        {
            object dataCube;
            dataCube = ConvertImageArrayRGB16bits(_imageRGB);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(dataCube);
            Header myHeader = myHDU.Header;

            EditHeaderRGB16bits(_imageRGB, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        private void Create_FITS_RGB_Image12bits()
        {
            object dataCube;
            dataCube = ConvertImageArrayRGB12bits(_imageRGB);

            Fits myFits = new Fits();
            BasicHDU myHDU = Fits.MakeHDU(dataCube);
            Header myHeader = myHDU.Header;

            EditHeaderRGB12bits(_imageRGB, myHeader);
            myFits.AddHDU(myHDU);

            using (BufferedFile myBuffFile = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                myFits.Write(myBuffFile);
                myBuffFile.FlushAsync();
            }
        }

        /// <summary>
        /// Transposes [x, y] into height rows of width bytes, the row-major layout of FITS image
        /// data. The byte cast keeps the low 8 bits, so 300 would become 44; values reach this path
        /// when MaxADU is 255 or unrecognised.
        /// </summary>
        private object ConvertImageArrayMono8bits(int[,] image)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);

            byte[][] array = new byte[height][];

            for (int i = 0; i < height; i++)
            {
                array[i] = new byte[width];
                for (int j = 0; j < width; j++)
                {
                    array[i][j] = (byte)image[j, i];
                }
            }
            return array;
        }

        /// <summary>
        /// Transposes [x, y] into height rows of width shorts, as the 8-bit variant does.
        /// </summary>
        private object ConvertImageArrayMono16bits(int[,] image)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);

            short[][] array = new short[height][];

            for (int i = 0; i < height; i++)
            {
                array[i] = new short[width];
                for (int j = 0; j < width; j++)
                {
                    // Shifts the unsigned range into short: 0 becomes −32768, 1000 becomes −31768
                    // and 65535 becomes 32767. BZERO 32768 in the header undoes the shift on
                    // reading.
                    array[i][j] = (short)(image[j, i] - 32768);
                }
            }
            return array;
        }

        /// <summary>
        /// Builds [plane][row][column] from [x, y, plane], with three planes and rows of width
        /// values, applying the same 32768 shift as the mono converter.
        /// </summary>
        private object ConvertImageArrayRGB16bits(int[,,] image)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);

            short[][][] array = new short[3][][];

            for (int i = 0; i < 3; i++)
            {
                array[i] = new short[height][];

                for (int j = 0; j < height; j++)
                {
                    array[i][j] = new short[width];

                    for (int k = 0; k < width; k++)
                    {
                        array[i][j][k] = (short)(image[k, j, i] - 32768);
                    }
                }
            }
            return array;
        }

        private object ConvertImageArrayRGB12bits(int[,,] image)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);
            int pixelDepth = 3;

            short[][][] array = new short[width][][];

            for (int i = 0; i < width; i++)
            {
                array[i] = new short[height][];

                for (int j = 0; j < height; j++)
                {
                    array[i][j] = new short[3];
                    for (int k = 0; k < pixelDepth; k++)
                    {
                        array[i][j][k] = (short)(image[i, j, k] - 32768);
                    }
                }
            }
            return array;
        }

        private object ConvertImageArrayRGB8bits(int[,,] image)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);
            int pixelDepth = 3;

            byte[][][] array = new byte[pixelDepth][][];

            for (int i = 0; i < pixelDepth; i++)
            {
                array[i] = new byte[height][];

                for (int j = 0; j < height; j++)
                {
                    array[i][j] = new byte[width];
                    for (int k = 0; k < width; k++)
                    {
                        // Laid out [plane][row][column], like the 16-bit path.
                        array[i][j][k] = (byte)image[k, j, i];
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// Adds only the descriptive keywords, the same set as the Bayer header but without
        /// BAYERPAT; the structural ones come from MakeHDU.
        /// </summary>
        private void EditHeaderMono16bits(int[,] image, Header hdr)
        {
            hdr.AddValue("BZERO", 32768.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", _objectName, "observed object");
            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", _imageType, "The type of image");
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position : 0, "Focuser position in steps, if focuser is connected");
        }

        private void EditHeaderMono12bits(int[,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", 16, "number of bits per data pixel");
            hdr.AddValue("NAXIS", 2, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            hdr.AddValue("BZERO", 32768.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", "unknown", "default scaling factor");
            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", "Light Frame", "The type of image");
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position.ToString() : "", "Focuser position in steps, if focuser is connected");

        }

        private void EditHeaderMono8bits(int[,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            // This header is reached only when GetBitPerSample returns 8, so BITPIX is 8 here.
            hdr.AddValue("BITPIX", GetBitPerSample(), "number of bits per data pixel");
            hdr.AddValue("NAXIS", 2, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            // FITS 8-bit data is unsigned, so no offset is needed.
            hdr.AddValue("BZERO", 0.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", _objectName, "observed object");
            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", _imageType, "The type of image");
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position.ToString() : "", "Focuser position in steps, if focuser is connected");
        }

        private void EditHeaderRGB8bits(int[,,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", GetBitPerSample(), "number of bits per data pixel");
            hdr.AddValue("NAXIS", 3, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            // image.Rank of an int[,,] is 3, the number of colour planes written by
            // ConvertImageArrayRGB8bits.
            hdr.AddValue("NAXIS3", image.Rank, "length of data axis 3");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            hdr.AddValue("BZERO", 0.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", _objectName, "observed object");

            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", _imageType, "The type of image");
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position.ToString() : "", "Focuser position in steps, if focuser is connected");
        }

        /// <summary>
        /// Header for the 16-bit colour writer. Axes 1 to 3 are width, height and the three planes,
        /// matching the [plane][row][column] data.
        /// </summary>
        private void EditHeaderRGB16bits(int[,,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            // 12-bit colour data is written here too, as 16-bit values.
            hdr.AddValue("BITPIX", 16, "number of bits per data pixel");
            hdr.AddValue("NAXIS", 3, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("NAXIS3", 3, "length of data axis 3");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            // Same unsigned-short offset as the mono 16-bit header, undoing the converter's shift
            // for each plane.
            hdr.AddValue("BZERO", 32768.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", _objectName, "observed object");
            hdr.AddValue("TELESCOP", (MyTelescope != null) ? MyTelescope.Name : "not connected", "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", _imageType, "The type of image");
            hdr.AddValue("OBJCTRA", (MyTelescope != null) ? utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ") : "not connected", "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", (MyTelescope != null) ? utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ") : "not connected", "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position.ToString() : "", "Focuser position in steps, if focuser is connected");
        }

        private void EditHeaderRGB12bits(int[,,] image, Header hdr)
        {
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", 16, "number of bits per data pixel");
            hdr.AddValue("NAXIS", 3, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("NAXIS3", 3, "length of data axis 3");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            hdr.AddValue("BZERO", 32768.0, "offset data range to that of unsigned short");
            hdr.AddValue("BSCALE", 1, "default scaling factor");
            hdr.AddValue("OBJECT", "unknown", "default scaling factor");

            hdr.AddValue("TELESCOP", MyTelescope.Name, "The Telescope used");
            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");
            hdr.AddValue("EXPTIME", _effectiveDuration, "The total exposure time in seconds");
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX, 2), "Pixel width in microns (after binning)");
            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY, 2), "Pixel height in microns (after binning)");
            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");
            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");
            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");
            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
            }
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");
            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");
            hdr.AddValue("FILTER", _filter, "Filter used to take image");
            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");
            hdr.AddValue("SET-TEMP", MyCamera.CCDTemperature, "The setpoint of the cooling in C");
            hdr.AddValue("IMAGETYP", "Light Frame", "The type of image");
            hdr.AddValue("OBJCTRA", utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " "), "The Right Ascension of the center of the image");
            hdr.AddValue("OBJCTDEC", utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " "), "The Declination of the center of the image");
            hdr.AddValue("SITELAT", "ukn", "The site Latitude");
            hdr.AddValue("SITELONG", "ukn", "The site Longitude");
            hdr.AddValue("FOCUSPOS", (MyFocuser != null) ? MyFocuser.Position.ToString() : "", "Focuser position in steps, if focuser is connected");
        }
        #endregion

        /// <summary>
        /// Draws the ROI of _imageMono as a grey thumbnail in slot p, scaling values from the
        /// sensor range to 0..255: 16 bits for Bayer frames, otherwise the depth from MaxADU. For
        /// 12 bits, a value of 2048 gives round(255 × 2048 / 4095) = 128.
        /// </summary>
        private void DisplayImageInPictureBox(int p, FocusStep fs)
        {
            int bitPerSample = 8;
            if (MyCamera.SensorType.ToString() == "RGGB")
            {
                bitPerSample = 16;
            }
            else
            {
                bitPerSample = GetBitPerSample();
            }

            // Added, then read back as _bitmaps[p], which relies on thumbnails arriving in step
            // order from 0 after Start cleared the list. The bitmap is 121 pixels square, but only
            // 120 × 120 are drawn; the last row and column keep their initial value.
            _bitmaps.Add(new Bitmap(2 * sizeROI + 1, 2 * sizeROI + 1));

            for (int x = ROIX1; x < ROIX2; x++)
            {
                for (int y = ROIY1; y < ROIY2; y++)
                {
                    // A value above 2^bits − 1 would scale past 255, and FromArgb rejects that
                    // with an exception.
                    var pixVal = System.Math.Round(255.0 * _imageMono[x, y] / ((System.Math.Pow(2, bitPerSample)) - 1), 0);
                    _bitmaps[p].SetPixel(x - ROIX1, y - ROIY1, System.Drawing.Color.FromArgb((int)pixVal, (int)pixVal, (int)pixVal));
                }
            }
            DisplayThumbail(p, _bitmaps[p], fs);
        }

        /// <summary>
        /// Encodes the bitmap as BMP into memory and initialises slot p's BitmapImage from it. Each
        /// slot object takes one initialisation, hence the fresh set each run. The label shows the
        /// focuser position stored in the FocusStep.
        /// </summary>
        private void DisplayThumbail(int p, Bitmap bitmap, FocusStep fs)
        {
            _bitmapsImages[p].BeginInit();

            MemoryStream ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Bmp);
            ms.Seek(0, SeekOrigin.Begin);

            _bitmapsImages[p].StreamSource = ms;
            _bitmapsImages[p].EndInit();

            _focusImages[p].Source = _bitmapsImages[p];
            _focusImages[p].Stretch = Stretch.Uniform;
            ms = null;

            _focusLabels[p].Content = fs._position.ToString();
        }

        /// <summary>
        /// The four Checked handlers make the modes exclusive: ticking one clears the other three.
        /// Clearing a box raises Unchecked, not Checked, so these handlers do not call one another.
        /// </summary>
        private void checkBox12steps_Checked(object sender, RoutedEventArgs e)
        {
            checkBox12steps.IsChecked = true;
            checkBoxBestParams.IsChecked = false;
            checkBoxASTAP.IsChecked = false;
            checkBoxDicho.IsChecked = false;
        }

        private void checkBoxDicho_Checked(object sender, RoutedEventArgs e)
        {
            checkBox12steps.IsChecked = false;
            checkBoxBestParams.IsChecked = false;
            checkBoxASTAP.IsChecked = false;
            checkBoxDicho.IsChecked = true;
        }

        private void checkBoxBestParams_Checked(object sender, RoutedEventArgs e)
        {
            checkBox12steps.IsChecked = false;
            checkBoxBestParams.IsChecked = true;
            checkBoxASTAP.IsChecked = false;
            checkBoxDicho.IsChecked = false;
        }

        private void checkBoxASTAP_Checked(object sender, RoutedEventArgs e)
        {
            checkBox12steps.IsChecked = false;
            checkBoxBestParams.IsChecked = false;
            checkBoxASTAP.IsChecked = true;
            checkBoxDicho.IsChecked = false;
        }
    }
}

/*
 * Controls a telescope mount, camera, focuser and filter wheel through ASCOM drivers, talks to an
 * external guider through the Guider client, and turns camera frames into FITS or TIFF files plus
 * a PNG preview shown in the window. A one-second DispatcherTimer polls the devices for display.
 * An image series runs in CaptureBackgroundWorker, where each pass checks guiding, may dither, may
 * run an automatic meridian flip, then exposes and writes files. The worker never touches
 * controls; it sends numeric codes through ReportProgress, and the ProgressChanged handler on the
 * UI thread turns each code into status text, timer changes, parking or a preview reload. A manual
 * flip runs the same flip, image, plate-solve, sync and re-point sequence in a second worker, and
 * the two share flags such as _isBusy and _isMeridianFlipping that are polled with one-second
 * sleeps. The last chosen drivers, the image folder and the flip delay are kept in the appSettings
 * section of the executable's configuration file.
 */
using ASCOM.DriverAccess;
using ASCOM.DeviceInterface;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using ASCOM.Astrometry.Transform;
using System.Text;
using nom.tam.fits;
using nom.tam.util;
using System.Threading.Tasks;
using System.ComponentModel;
using guider;
using System.Data;
using System.Drawing.Drawing2D;
using System.Windows.Documents;
using ASCOM.Utilities;
using System.Text.RegularExpressions;
using System.Globalization;



namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refreshes temperature, focuser position, mount coordinates and button colours once a
        /// second; it is started in Window_Loaded and stopped first thing in Exit_Click.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Counts the seconds of the running exposure into the status bar. The capture worker does
        /// not touch it directly: progress code 9980 starts it, and 9960, 9950 or 9970 stop it.
        /// </summary>
        DispatcherTimer timerCapture = new DispatcherTimer();
        /// <summary>
        /// Runs an image series off the UI thread. DoWork checks CancellationPending at the top of
        /// each pass and while waiting for the camera, so CancelAsync from the stop button takes
        /// effect at one of those two points.
        /// </summary>
        BackgroundWorker CaptureBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Runs the manual meridian flip chosen in buttonMeridianFlip_Click. It uses the same flip
        /// helpers and flags as the capture worker, and _isMeridianFlipping keeps a second flip
        /// sequence from starting while one runs.
        /// </summary>
        BackgroundWorker MeridianFlipBackgroudWorker = new BackgroundWorker();


        #region Classes definitions

        //Ascom Drivers
        FilterWheel MyFilterWheel = null;
        /// <summary>
        /// Each driver field stays null until the matching chooser button creates an instance.
        /// Every chosen instance is also added to ascomObjects, so Exit_Click can disconnect and
        /// dispose it even after a later choice has replaced it.
        /// </summary>
        Telescope MyTelescope = null;
        Camera MyCamera = null;
        Focuser MyFocuser = null;
        /// <summary>
        /// Created once in the constructor and reused. SetJ2000 is given catalogue or plate-solved
        /// coordinates, and RAApparent and DECApparent are read back before a slew or a sync.
        /// </summary>
        ASCOM.Astrometry.Transform.Transform Transform = null;

        //Device Name
        string filterWheelName = "";
        /// <summary>
        /// Hold the ProgID strings returned by the ASCOM chooser dialogs. An empty string means the
        /// dialog was cancelled, and the chooser handlers then return without creating a driver.
        /// </summary>
        string mountName = "";
        string cameraName = "";
        string focuserName = "";

        //Selected object from list
        SkyObject selectedObject = new SkyObject();

        //Object lists
        List<AscomDriver> ascomObjects = new List<AscomDriver>();
        /// <summary>
        /// Catalogue lists loaded in the constructor. skyObjects holds the stars, then the Messier
        /// objects, then the NGC entries, and the star combo box lists their names in that same
        /// order. A name picked there is looked up again by a linear search over skyObjects.
        /// </summary>
        List<Star> stars;
        List<Messier> messiers;
        List<Ngc> ngcs;
        List<SkyObject> skyObjects = new List<SkyObject>();

        //Helpers
        Util utilitaireASCOM = new Util();


        //Move speeds
        double _usedSpeed;
        /// <summary>
        /// Holds the rates the mount reports for the RA axis, filled on connect. The speed combo
        /// box holds the indexes 0..n-1 of this list, and the selected rate is copied into
        /// _usedSpeed for the jog buttons. Until a speed is chosen _usedSpeed is 0, and MoveAxis
        /// with rate 0 stops the axis, so jogging does nothing before then.
        /// </summary>
        List<double> speedsRA = new List<double>();
        List<double> speedsDEC = new List<double>();

        //Meridian Flip configuration
        bool _isAutoPark;
        /// <summary>
        /// Follows CheckBoxCurrentRA. When it is set, InitAcquisitionSettings converts the typed
        /// culmination time into _meridianTime, and the capture loop flips once the local clock
        /// passes that time.
        /// </summary>
        bool _isAutoMeridianFlip;
        /// <summary>
        /// Allows at most one automatic flip per series. ConvertCulminationToTime sets it to true
        /// at series start, and the capture loop clears it as the flip begins; _meridianTime is the
        /// local time after which that flip may start.
        /// </summary>
        bool _canMeridianFlip = true;
        DateTime _meridianTime;
        /// <summary>
        /// Shared between the capture worker and the manual flip worker. While it is true the
        /// capture loop does not start a new frame, and the manual worker's DoWork does nothing if
        /// a flip is already running.
        /// </summary>
        bool _isMeridianFlipping;
        /// <summary>
        /// Handshake flags for the flip sequence: the sequence sets one to true, calls the step,
        /// then sleeps until the step clears it. Imaging, Astrometry and Pointing each clear their
        /// own flag before they return normally.
        /// </summary>
        bool _isImagingForMeridianFlip;
        bool _isAstrometringForMeridianFlip;
        /// <summary>
        /// The target the mount returns to after a flip, RA in hours and DEC in degrees. Goto,
        /// buttonGoToStar_Click and buttonSYNC_Click overwrite it, and Pointing slews to it.
        /// </summary>
        public double _MeridianFlipRA;
        public double _MeridianFlipDEC;
        bool _isPointingAfterMeridianFlip;

        //PHD2 configuration
        public Guider _guider;
        /// <summary>
        /// Path of the plate-solver executable. It is read from appSettings when a series starts or
        /// a manual flip is launched, and Astrometry starts it.
        /// </summary>
        public string _astapPath = "";

        //Dithering
        double _ditherPixel = 2;
        /// <summary>
        /// Settle tolerance, settle time and settle timeout, passed to Guide and Dither.
        /// buttonPHDConnect_Click overwrites them from the three dither text boxes; otherwise these
        /// defaults of 2, 10 and 100 apply. The dither amount _ditherPixel is not read from the
        /// window and stays 2.
        /// </summary>
        double _settlePixels = 2;
        double _settleTime = 10;
        double _settleTimeout = 100;
        /// <summary>
        /// Dither interval in frames, read from textBoxDitherImage at series start. With 4, the
        /// loop dithers before the frames whose index is 4, 8 or 12, that is the 5th, 9th and 13th
        /// frames. It is used as a modulus, so it must not be 0 while dithering is on.
        /// </summary>
        int _ditherOnImage = 4;
        bool _isDitherActivated;
        /// <summary>
        /// Set only around a dither inside the capture loop, and part of the condition that holds a
        /// pass back.
        /// </summary>
        bool _isDithering;

        //Manual focus
        int _newStepPosition;

        /// <summary>
        /// Gates the timer's focuser poll. It is set only after a successful connect in
        /// buttonConnectFocuser_Click, and cleared on disconnect or when a new focuser is chosen.
        /// </summary>
        bool _isFocuserConnected;

        //Initialize auto focus
        AutoFocusInterface _autoFocusInterface;

        //Camera picture
        string _myImageDirectory;
        /// <summary>
        /// Text from textBoxObjectName, checked in CheckForCorrectSettings. It is the first part of
        /// every generated file name and the OBJECT header value, written as "ukn" when blank.
        /// </summary>
        string _objectName;
        /// <summary>
        /// Folder for written files. It is copied from textBoxFolderPath when a series or a manual
        /// flip starts, and CreateImageName(string) refreshes it as well.
        /// </summary>
        public string _imagesPath;
        /// <summary>
        /// Number of frames in the series, from textBoxRepeat. A value of 0 is accepted and ends
        /// the series at once with the completion message.
        /// </summary>
        int _acquisitionNumber;
        /// <summary>
        /// Count of frames written so far in the series. It moves in step with the loop index,
        /// feeds the progress text, and is the value tested against the dither interval.
        /// </summary>
        int _currentAcquisition;
        /// <summary>
        /// Requested exposure in seconds from textBoxDuration. Both the series and the flip refuse
        /// values of 0 or less.
        /// </summary>
        double _duration;
        public int _X1;
        public int _X2;
        public int _Y1;
        public int _Y2;
        /// <summary>
        /// The last image read from the camera, indexed [x, y, channel] for colour and [x, y] for
        /// mono and raw Bayer data. The file writers fill these arrays and the PNG writers read
        /// them afterwards, so the file step must run first.
        /// </summary>
        int[,,] _imageRGB;
        int[,] _imageMono;
        /// <summary>
        /// ".TIFF" or ".FITS", taken from the text of comboBoxOutputFormat. With any other value,
        /// neither the capture loop nor Imaging writes a file.
        /// </summary>
        string _fileExtentsion;
        /// <summary>
        /// Full paths of the last written files. The PNG name is made by replacing the extension in
        /// the TIFF or FITS name, so all three share one base name and one folder.
        /// </summary>
        string _imageFileNameTIFF;
        string _imageFileNameFITS;
        string _imageFileNameBMP;

        //Timercapture
        bool _isBusy;
        /// <summary>
        /// UTC start of the exposure in sortable form, set just before StartExposure and written as
        /// DATE-OBS.
        /// </summary>
        string _startCaptureDateForFITHdr;
        /// <summary>
        /// LastExposureDuration rounded to whole seconds, used in the file name and as EXPTIME. Of
        /// the flags below: _secondCount is what timerCapture shows; _isSnapshot true skips the
        /// guider everywhere; _isAcquisitionAborted cuts the per-second wait short; and
        /// _isAcquisitionStarted makes the start button blink.
        /// </summary>
        double _effectiveDuration;
        int _secondCount;
        string _imageType;
        bool _isSnapshot;
        bool _isAcquisitionAborted;
        bool _isAcquisitionStarted;
        bool _switchColor = true;

        //Browse folder
        string _lastTelescopeUsed = "";
        /// <summary>
        /// The last ProgIDs chosen, read from appSettings in Window_Loaded so each chooser dialog
        /// opens on the previous device. Every successful choice saves the new ProgID back.
        /// </summary>
        string _lastCameraUsed = "";
        string _lastFocuserUsed = "";
        string _lastFilterWheelUsed = "";

        //Initialize cooling interface
        CoolingInterface _coolingInterface;

        //Initialize warming interface
        WarmingInterface _warmingInterface;

        //Counters
        int countError = 0;
        /// <summary>
        /// Per-series counters that let the RunWorkerCompleted handlers show each final message
        /// only once. InitAcquisitionSettings resets the three capture counters, and the flip click
        /// resets the two flip counters.
        /// </summary>
        int countCancel = 0;
        int countSuccess = 0;
        int countErrorMF = 0;
        int countSuccessMF = 0;

        /// <summary>
        /// A System.Drawing copy of the PNG on screen. Its pixel size turns mouse positions into
        /// image pixels, and it is handed to the auto-focus window. FromFile keeps the file open
        /// until Dispose, so every replacement disposes the old copy first.
        /// </summary>
        Bitmap _displayedBitmap;

        //Astrometry interface
        AstrometryInterface _astrometryInterface;

        //OUTPUT SETTINGS
        Settings _settingsInterface;
        ApplicationInfos _applicationInfos;

        #endregion

        #region Kills interfaces
        /// <summary>
        /// A child-window field is non-null while that window counts as open, and each opening
        /// button returns early when its field is set. These public methods only clear the
        /// reference; they do not close the window, and clearing it is what lets the button open a
        /// new one.
        /// </summary>
        public void killAutoFocusInterface()
        {
            _autoFocusInterface = null;
        }

        public void killCoolingInterface()
        {
            _coolingInterface = null;
        }

        public void killWarmingInterface()
        {
            _warmingInterface = null;
        }

        public void killAstrometryInterface()
        {
            _astrometryInterface = null;
        }

        public void killSettigsInterface()
        {
            _settingsInterface = null;
        }

        public void killApplicationInfosInterface()
        {
            _applicationInfos = null;
        }


        #endregion


        //---------------------------------------------------     FORM CONSTRUCTION    ------------------------------------------------------------
        public MainWindow()
        {
            // Must run first: the catalogue loop below fills comboBoxStarSelector, which exists
            // only after the XAML has been loaded.
            InitializeComponent();
       
            //Load deepsky object in combobox => 1/Star - 2/Messier - 3/NGC
            stars = Utils.EditStarList();
            messiers = Utils.EditMessierList();
            ngcs = Utils.EdtiNgcList();

            // The order of the AddRange calls sets the order of the combo box entries. When a name
            // appears in more than one catalogue, the selection handler takes the first match, so
            // a star wins over a Messier or NGC object with the same name.
            skyObjects.AddRange(stars);
            skyObjects.AddRange(messiers);
            skyObjects.AddRange(ngcs);

            foreach (SkyObject skyObject in skyObjects)
            {
                comboBoxStarSelector.Items.Add(skyObject._name);
            }

            Transform = new ASCOM.Astrometry.Transform.Transform();

            //Reset astrometry interface
            _astrometryInterface = null;

            //Reset cooling interface
            _coolingInterface = null;

            //reset warming interface
            _warmingInterface = null;

            //reset focus interface
            _autoFocusInterface = null;
        }

        /// <summary>
        /// Wires the handlers and reads the settings once the window exists. Every appSettings key
        /// read here must be present: Get returns null for a missing key, ToString then throws, and
        /// the rest of this handler does not run.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
          
            //init dispatcher timer to refresh the display every second
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            //init capture 1 second per 1 second
            timerCapture.Tick += new EventHandler(timerCapture_Tick);
            // Only the interval is set here; this timer starts when the worker reports code 9980.
            timerCapture.Interval = new TimeSpan(0, 0, 1);

            // Each direction button gets both tunnelling (Preview) and bubbling mouse handlers.
            // The Preview handlers run before the button's own click handling, so they still fire
            // when the button marks the bubbling left-button events as handled. When both run, the
            // later MoveAxis call sets the rate.
            buttonGoN.MouseDown += buttonGoN_MouseDown;
            buttonGoS.MouseDown += buttonGoS_MouseDown;
            buttonGoE.MouseDown += buttonGoE_MouseDown;
            buttonGoW.MouseDown += buttonGoW_MouseDown;
            buttonGoN.PreviewMouseDown += buttonGoN_PreviewMouseDown;
            buttonGoS.PreviewMouseDown += buttonGoS_PreviewMouseDown;
            buttonGoE.PreviewMouseDown += buttonGoE_PreviewMouseDown;
            buttonGoW.PreviewMouseDown += buttonGoW_PreviewMouseDown;
            buttonGoN.MouseUp += buttonGoN_MouseUp;
            buttonGoS.MouseUp += buttonGoS_MouseUp;
            buttonGoE.MouseUp += buttonGoE_MouseUp;
            buttonGoW.MouseUp += buttonGoW_MouseUp;
            buttonGoN.PreviewMouseUp += buttonGoN_PreviewMouseUp;
            buttonGoS.PreviewMouseUp += buttonGoS_PreviewMouseUp;
            buttonGoE.PreviewMouseUp += buttonGoE_PreviewMouseUp;
            buttonGoW.PreviewMouseUp += buttonGoW_PreviewMouseUp;

            // ReportProgress needs WorkerReportsProgress and CancelAsync needs
            // WorkerSupportsCancellation; each throws InvalidOperationException when its property
            // is false.
            CaptureBackgroundWorker.WorkerReportsProgress = true;
            CaptureBackgroundWorker.WorkerSupportsCancellation = true;

            CaptureBackgroundWorker.DoWork += CaptureBackgroundWorker_DoWork;
            CaptureBackgroundWorker.ProgressChanged += CaptureBackgroundWorker_ProgressChanged;
            CaptureBackgroundWorker.RunWorkerCompleted += CaptureBackgroundWorker_RunWorkerCompleted;

            toolStripStatusLabel1.Content = "";
            toolStripStatusLabel2.Content = "";
            toolStripStatusLabel3.Content = "";

            //Adding external software in Menu
            DisplayDefaultImage();
            // The menu captions for the two external programs come from EXTSOFT1 and EXTSOFT2.
            // Their executable paths are read separately, at click time, from EXTSOFT1PATH and
            // EXTSOFT2PATH.
            extSoftMenuItem1.Header = ConfigurationManager.AppSettings.Get("EXTSOFT1").ToString();
            extSoftMenuItem2.Header = ConfigurationManager.AppSettings.Get("EXTSOFT2").ToString();

            //read last browsed telescope, camera, filter wheel and focuser in appconfig variables =>LAST_TELESCOPE_USED, LAST_CAMERA_USED, LAST_FILTER_WHEEL_USED, LAST_FOCUSER_USED
            _lastTelescopeUsed = ConfigurationManager.AppSettings.Get("LAST_TELESCOPE_USED").ToString();
            _lastCameraUsed = ConfigurationManager.AppSettings.Get("LAST_CAMERA_USED").ToString();
            _lastFilterWheelUsed = ConfigurationManager.AppSettings.Get("LAST_FILTER_WHEEL_USED").ToString();
            _lastFocuserUsed = ConfigurationManager.AppSettings.Get("LAST_FOCUSER_USED").ToString();


            //read last browsed image directory from config field
            _myImageDirectory = ConfigurationManager.AppSettings.Get("LAST_IMAGE_DIRECTORY").ToString();

            //affect _imageDirectory to Textbox
            textBoxFolderPath.Text = _myImageDirectory;

            //affect _imageDirectory to _imageDirectory field
            _imagesPath = textBoxFolderPath.Text;

            //Initialize meridian flip background worker
            MeridianFlipBackgroudWorker.WorkerReportsProgress = true;
            // Same setup as the capture worker: the flip sequence's progress codes reach
            // MeridianFlipBackgroudWorker_ProgressChanged on the UI thread.
            MeridianFlipBackgroudWorker.WorkerSupportsCancellation = true;

            MeridianFlipBackgroudWorker.DoWork += MeridianFlipBackgroudWorker_DoWork;
            MeridianFlipBackgroudWorker.ProgressChanged += MeridianFlipBackgroudWorker_ProgressChanged;
            MeridianFlipBackgroudWorker.RunWorkerCompleted += MeridianFlipBackgroudWorker_RunWorkerCompleted;

        }
        //-------------------------------------------------------   Timers to refresh coordinates, camera temperature , ... -----------------------------------------------------------------

        private void DisplayDefaultImage()
        {
            // Shows the bundled placeholder image and refreshes _displayedBitmap, so mouse scaling
            // has a bitmap before the first capture. The two loads resolve differently: FromFile
            // takes a path relative to the process working directory, while WPF resolves the
            // relative Uri against the application.
            _imageFileNameBMP = @"./LocalImages/Ha.png";
            // Releases the previous copy and its file handle before the new one replaces it.
            if (_displayedBitmap != null) _displayedBitmap.Dispose();
            _displayedBitmap = (Bitmap)System.Drawing.Image.FromFile(_imageFileNameBMP);
            BitmapImage img = new BitmapImage();
            img.BeginInit(); 
            img.UriSource = new Uri("/LocalImages/Ha.png", UriKind.Relative);
            img.EndInit();
            interfaceImage.Source = img;
            interfaceImage.Stretch = Stretch.Uniform;
        }

        //---------------------------------------------------------General timer for display-----------------------------------------------------

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //Get camera temperature if connected  
            if (MyCamera != null && MyCamera.Connected)
            {
                // Runs on the UI thread once a second. The temperature is rounded to one decimal,
                // so -9.96 shows as -10.
                textBoxSensorTemp.Text = Math.Round(MyCamera.CCDTemperature, 1).ToString();
            }

            //Get focuser position if focuser is connected

            if (MyFocuser != null)
            {
                // A focuser is polled only after buttonConnectFocuser_Click has succeeded. If
                // reading Position fails, the label shows "NAN" instead of the exception escaping
                // the timer.
                if (_isFocuserConnected)
                {
                    try
                    {
                        if (MyFocuser.Connected)
                        {
                            labelFocuserPosition.Content = MyFocuser.Position.ToString();
                        }

                    }
                    catch (Exception)
                    {
                        labelFocuserPosition.Content = "NAN";
                    }
                }
            }

            //Get coordinates and button statut for Mount if mount is connect
            if (MyTelescope != null && MyTelescope.Connected)
            {
                //Affect RA and Decl to labels
                DisplayCurrentCoords();

                //Check if telescope is slewing
                if (MyTelescope.Slewing) { buttonGOTO.Background = System.Windows.Media.Brushes.Lime; }
                else { buttonGOTO.Background = System.Windows.Media.Brushes.DarkGray; }

                //Check if telescope can meridian flip
                if (MyTelescope.CanSetPierSide) { }

                // Only the parked state is shown here; the park button goes back to "UnParked"
                // only through ExecutePark or ExecuteParkAsync.
                if (MyTelescope.AtPark)
                {
                    buttonPark.Content = "Parked";
                    buttonPark.Background = System.Windows.Media.Brushes.Yellow;
                }
            }

            //Change button color if acquisition is started and running
            if (_isAcquisitionStarted)
            {
                // Toggling on each tick makes the start button alternate between Lime and DarkGray
                // once a second while a series runs. The stop button and RunWorkerCompleted clear
                // _isAcquisitionStarted and set the button back to DarkGray.
                if (_switchColor == false)
                {
                    buttonStartPicture.Background = System.Windows.Media.Brushes.Lime;
                    _switchColor = true;
                }
                else
                {
                    buttonStartPicture.Background = System.Windows.Media.Brushes.DarkGray;
                    _switchColor = false;
                }
            }
        }
        /// <summary>
        /// Updates only the read-only coordinate labels. Unlike DisplayCoords it does not write the
        /// GOTO text boxes, so the one-second refresh leaves typed targets alone.
        /// </summary>
        private void DisplayCurrentCoords()
        {
            labelCurrentRA.Content = utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension);
            labelCurrentDEC.Content = utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", "");
        }

        //---------------------------------------------------------Thread for the imaging process -----------------------------------------------------------------------------------

        private void timerCapture_Tick(object sender, EventArgs e)
        {
            // Counts timer ticks rather than asking the camera, so the figure is the number of
            // seconds since code 9980 started the timer; the worker resets it to 0 just before.
            _secondCount = _secondCount + 1;
            toolStripStatusLabel2.Content = _secondCount.ToString();
        }

        /// <summary>
        /// Runs the series on the worker thread. The loop index starts at _currentAcquisition,
        /// which InitAcquisitionSettings sets to 0, and a pass that cannot run yet decrements the
        /// index so the same frame is tried again. The method is async only for the awaits on the
        /// file tasks. Those tasks come from async methods with no await inside, so they are
        /// already complete when awaited, and the loop carries on in the same thread. If the loop
        /// ends without setting e.Cancel, RunWorkerCompleted reports completion.
        /// </summary>
        private async void CaptureBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Example: with _acquisitionNumber 3 the passes use i = 0, 1 and 2, and the status
            // reads "Acquiring 1 / 3" through "Acquiring 3 / 3". With 0 the loop body never runs.
            for (int i = _currentAcquisition; i < _acquisitionNumber; i++)
            {
                //Check if user cancel the operation by pressing assets button
                if (CaptureBackgroundWorker.CancellationPending == true)
                {
                    //exit
                    e.Cancel = true;
                    // Setting e.Cancel before leaving the loop makes RunWorkerCompleted take its
                    // Cancelled branch, which shows the cancel message and calls StopExposure.
                    break;
                }
                else
                {
                    // A pass where another step is busy (a manual meridian flip in its own
                    // worker) waits a second and is taken again, so no frame is skipped.
                    if (!_isBusy && !_isDithering && !_isMeridianFlipping)
                    {
                        // In snapshot mode every guider call below is skipped, so a series can run
                        // with no guider connected.
                        if (!_isSnapshot)
                        {
                            //connect to phd2 if offline
                            _guider.Connect();

                            //Exit if PHD2 is offline
                            if (!_guider.IsGuiding())
                            {
                                // Code 9970 stops the seconds timer and unchecks the guiding box,
                                // and e.Cancel then ends the series. Outside snapshot mode, no
                                // frame is taken while the guider does not report guiding.
                                CaptureBackgroundWorker.ReportProgress(9970);

                                e.Cancel = true;
                                break;
                            }


                            //test if origin of dither is image number 
                            if ((_currentAcquisition > 0) && _isDitherActivated && _guider.IsGuiding() && (_currentAcquisition % _ditherOnImage == 0))
                            {
                                // The dither test runs before the exposure and never on the first
                                // frame, where _currentAcquisition is 0. Code 9990 shows
                                // "Dithering..." while Dither is sent, and WaitForSettleDone
                                // blocks until the guider reports that the settle has finished.
                                CaptureBackgroundWorker.ReportProgress(9990);

                                //send dither request
                                _guider.Dither(_ditherPixel, _settlePixels, _settleTime, _settleTimeout);

                                //Wait for settling done
                                WaitForSettleDone(_guider);

                                _isDithering = true;
                            }

                            // An extra wait for any settling the guider still reports, for example
                            // after guiding was restarted. It polls once a second with no limit.
                            while (_guider.IsSettling())
                            {
                                Thread.Sleep(1000);
                            }

                            _isDithering = false;

                        }

                        //TEST for Meridian Flip and start flipping process
                        if (_isAutoMeridianFlip && System.DateTime.Compare(DateTime.Now, _meridianTime) > 0 && _canMeridianFlip && !_isMeridianFlipping)
                        {
                            // Both flags are set before the first slow step. This stops this loop
                            // and a manual flip from starting a second flip while this one runs,
                            // and keeps it from running again in this series.
                            _isMeridianFlipping = true;
                            _canMeridianFlip = false;


                            //terminate actual guiding before flipping
                            if (!_isSnapshot)
                            {
                                // Code 7000 shows the stopping message. Guiding is stopped before
                                // the mount moves, then given two seconds.
                                CaptureBackgroundWorker.ReportProgress(7000);

                                _guider.Connect();
                                _guider.StopCapture(10);
                                Thread.Sleep(2000);
                            }


                            //Execute flip

                            CaptureBackgroundWorker.ReportProgress(9981);

                            try
                            {
                                // MeridianFlip asks the mount to change pier side, and the fixed
                                // 60-second sleep is the only wait for that to finish. If it
                                // throws, code 6666 reports the failure and the sequence still
                                // goes on to image, solve and re-point.
                                MeridianFlip();
                                Thread.Sleep(60000);
                            }
                            catch
                            {
                                CaptureBackgroundWorker.ReportProgress(6666);
                            }



                            //restart guiding
                            if (!_isSnapshot)
                            {
                                // Guiding restarts with _settlePixels, _settleTime and
                                // _settleTimeout, and the sequence waits for the settle, so the
                                // image used for solving is taken while guiding.
                                CaptureBackgroundWorker.ReportProgress(7001);

                                _guider.Connect();
                                _guider.Guide(_settlePixels, _settleTime, _settleTimeout);
                                WaitForSettleDone(_guider);

                                while (_guider.IsSettling())
                                {
                                    Thread.Sleep(1000);
                                }
                            }

                            //Make Image
                            CaptureBackgroundWorker.ReportProgress(9982);

                            // Imaging blocks until the camera reports the image ready and writes
                            // it like a normal frame, so its flag is already clear when it
                            // returns; this loop is only a guard.
                            _isImagingForMeridianFlip = true;
                            Imaging();

                            while (_isImagingForMeridianFlip)
                            {
                                Thread.Sleep(1000);
                            }


                            //Make astrometry


                            CaptureBackgroundWorker.ReportProgress(9983);

                            // Astrometry runs the plate solver on the file Imaging has just
                            // written and, when it solves, syncs the mount to the solved position.
                            _isAstrometringForMeridianFlip = true;
                            Astrometry();

                            while (_isAstrometringForMeridianFlip)
                            {
                                Thread.Sleep(1000);
                            }

                            //Terminate capturing phd2
                            if (!_isSnapshot)
                            {
                                // Guiding is stopped again because Pointing now slews the mount
                                // back to _MeridianFlipRA and _MeridianFlipDEC.
                                CaptureBackgroundWorker.ReportProgress(7000);

                                //terminate actual guiding before flipping
                                _guider.Connect();
                                _guider.StopCapture(10);
                                Thread.Sleep(2000);
                            }

                            //Point

                            CaptureBackgroundWorker.ReportProgress(9984);

                            // Pointing starts an asynchronous slew and clears its flag at once, so
                            // this wait ends immediately and guiding is restarted right after the
                            // slew command.
                            _isPointingAfterMeridianFlip = true;
                            Pointing();

                            while (_isPointingAfterMeridianFlip)
                            {
                                Thread.Sleep(1000);
                            }

                            //restart guiding
                            if (!_isSnapshot)
                            {
                                CaptureBackgroundWorker.ReportProgress(7001);

                                _guider.Connect();
                                _guider.Guide(_settlePixels, _settleTime, _settleTimeout);
                                WaitForSettleDone(_guider);

                                while (_guider.IsSettling())
                                {
                                    Thread.Sleep(1000);
                                }
                            }

                            // 9985 shows the end message; after the flag is cleared, this pass
                            // goes straight on to expose its frame.
                            CaptureBackgroundWorker.ReportProgress(9985);


                            _isMeridianFlipping = false;

                        }


                        //set is busy
                        _isBusy = true;

                        //Search date and time now for FITS Header
                        DateTime startShot = DateTime.Now;
                        // The start time is converted to UTC before formatting, because DATE-OBS
                        // is written as UTC.
                        startShot = startShot.ToUniversalTime();
                        // FITS dates are written yyyy-mm-ddThh:mm:ss, whatever the culture.
                        _startCaptureDateForFITHdr = startShot.ToString("s");


                        //Send progression data to progressbar
                        CaptureBackgroundWorker.ReportProgress(_currentAcquisition);


                        //Launch timer
                        _secondCount = 0;
                        // Before this point the worker has reported the frame index (values below
                        // 9950 update "Acquiring n / N") and reset _secondCount. 9980 then starts
                        // timerCapture, a DispatcherTimer owned by the UI thread. StartExposure
                        // follows; in the ASCOM camera interface its second argument, true, marks
                        // a light frame with the shutter open.
                        CaptureBackgroundWorker.ReportProgress(9980);



                        //Start capture of the picture an wait for the picture to be ready
                        _effectiveDuration = 0;
                               
                        //start with binning
                        MyCamera.StartExposure(_duration, true);
                                

                        // The number of whole seconds to wait before polling the camera, rounded
                        // half to even by Math.Round: 2.5 s waits 2 s, 3.5 s waits 4 s, and 0.3 s
                        // waits none. The rounded value prints without a decimal separator, so
                        // Parse accepts it.
                        int exposureTime = Int32.Parse(Math.Round(_duration, 0).ToString());

                        // The one-second sleeps let the stop button end the wait early through
                        // _isAcquisitionAborted, which is reset only when a new series starts.
                        for (int sec = 0; (!_isAcquisitionAborted) && (sec < exposureTime); sec++)
                        {
                            Thread.Sleep(1000);
                        }

                        // 9960 stops the seconds timer and shows "Downloading data..." while the
                        // loop below polls the camera.
                        CaptureBackgroundWorker.ReportProgress(9960);

                        //test if picture is ready, or stop waiting when the capture is cancelled
                        while (!MyCamera.ImageReady && !CaptureBackgroundWorker.CancellationPending)
                        {
                            Thread.Sleep(100);
                        }

                        // If the wait above ended through cancellation, no file is written,
                        // _currentAcquisition does not advance, and the pass ends without counting
                        // the frame.
                        if (MyCamera.ImageReady)
                        {
                            CaptureBackgroundWorker.ReportProgress(9965);

                            //Read effective exposure duration
                            _effectiveDuration = Math.Round(MyCamera.LastExposureDuration, 0);

                            //Creates FITS and TIFF files and Bitmap thumbnail in parallel
                            List<Task> tasks = new List<Task>();

                            // The file task runs to completion before the bitmap task is created.
                            // The bitmap step depends on this, because it reads _imageRGB or
                            // _imageMono and the file name that the file step sets.
                            if (_fileExtentsion == ".TIFF")
                            {

                                tasks.Add(CreateImageTIFFAsync());
                                tasks.Add(CreateBitmapAsync());
                                await Task.WhenAll(tasks);
                            }

                            if (_fileExtentsion == ".FITS")
                            {
                                tasks.Add(CreateImageFITSAsync());
                                tasks.Add(CreateBitmapAsync());
                                await Task.WhenAll(tasks);
                            }

                            tasks.Clear();

                            // 9950 stops the seconds timer and, on the UI thread, reloads the
                            // preview from _imageFileNameBMP.
                            CaptureBackgroundWorker.ReportProgress(9950);

                            //park and stop phd2 if needed
                            if (_isAutoPark)
                            {
                                // Parking happens after the last frame's files are written: with 5
                                // frames, after i = 4. 9975 shows "Parking...". 9976 then parks
                                // the mount on the UI thread and, if the warming window is open,
                                // starts warming.
                                if (i == (_acquisitionNumber - 1))
                                {
                                    //stop phd2 before parking
                                    CaptureBackgroundWorker.ReportProgress(9975);
                                    Thread.Sleep(2000);

                                    CaptureBackgroundWorker.ReportProgress(9976);

                                }

                            }
                            // The frame is counted only here, so a cancelled or unready frame
                            // never adds to the count.
                            _currentAcquisition = _currentAcquisition + 1;

                            // _isBusy is set before the exposure and cleared only after the files
                            // are written. A pass that finds _isBusy, _isDithering or
                            // _isMeridianFlipping set waits one second and retries the same index.
                            _isBusy = false;

                        }
                       

                    }
                    else
                    {
                        Thread.Sleep(1000);
                        i--;
                    }


                }


            }

        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. Each branch shows its message only while its
        /// counter is 0, so a series produces one final message. Every branch resets
        /// _isAcquisitionStarted so the start button stops blinking.
        /// </summary>
        private void CaptureBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (e.Error != null)
            {
                if (countError == 0)
                {
                    _isAcquisitionStarted = false;
                    buttonStartPicture.Background = System.Windows.Media.Brushes.DarkGray;
                    MessageBox.Show("Oups something went wrong...Acquisition failed");
                    countError++;
                }     
            }
            else if (e.Cancelled)
            {
                if (countCancel == 0)
                {
                    _isAcquisitionStarted = false;
                    buttonStartPicture.Background = System.Windows.Media.Brushes.DarkGray;

                    MessageBox.Show("Acquisition canceled");
                    countCancel++;
                    // StopExposure runs after the message box is closed, ending any exposure the
                    // camera still holds.
                    MyCamera.StopExposure();
                }

            }
            else
            {
                if (countSuccess == 0)
                {
                    _isAcquisitionStarted = false;
                    buttonStartPicture.Background = System.Windows.Media.Brushes.DarkGray;
                    MessageBox.Show("Acquisition complete");
                    countSuccess++;
                }

            }


        }

        /// <summary>
        /// Turns the codes from DoWork into UI work. Frame indexes and codes share one number
        /// space. Values below 9950 first print "Acquiring n+1 / N"; the branches for 6666, 7000
        /// and 7001, which also fall below 9950, then clear that text. A frame index equal to one
        /// of the codes would also run that code's branch.
        /// </summary>
        private void CaptureBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 9950)
            {

                toolStripStatusLabel3.Content = "Acquiring " + (e.ProgressPercentage + 1).ToString() + " / " + _acquisitionNumber.ToString();

            }
            if (e.ProgressPercentage == 7000)
            {
                toolStripStatusLabel2.Content = "Stoping PHD2...";
                toolStripStatusLabel3.Content = "";
            }
            if (e.ProgressPercentage == 7001)
            {
                toolStripStatusLabel2.Content = "Restarting PHD2...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9990)
            {
                toolStripStatusLabel2.Content = "Dithering...";
                toolStripStatusLabel3.Content = "";
            }

            // The seconds timer is controlled only here, because the worker thread does not own
            // it: 9980 starts it, and 9960, 9950 and 9970 stop it.
            if (e.ProgressPercentage == 9980)
            {
                timerCapture.Start();
            }

            if (e.ProgressPercentage == 9960)
            {
                timerCapture.Stop();
                toolStripStatusLabel2.Content = "Downloading data...";
            }

            if (e.ProgressPercentage == 9965)
            {
                toolStripStatusLabel2.Content = "BUSY..Creating files...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9970)
            {
                timerCapture.Stop();
                toolStripStatusLabel2.Content = "PHD2 guiding OFF, exposure canceled";
                checkBoxGuiding.IsChecked = false;
            }

            if (e.ProgressPercentage == 9975)
            {
                if (_isAutoPark)
                {
                    toolStripStatusLabel2.Content = "Parking...";
                    toolStripStatusLabel3.Content = "";
                }

            }


            // Parking runs here because ExecutePark updates buttons that belong to the UI thread.
            // The worker sends 9976 two seconds after 9975.
            if (e.ProgressPercentage == 9976)
            {
                if (_isAutoPark)
                {

                    ExecutePark();

                    if (_warmingInterface != null)
                    {
                        _warmingInterface.LaunchWarming();
                    

                    }

                }

            }

            // Reloads the preview from the PNG named by _imageFileNameBMP; a missing or unreadable
            // file falls back to the default image.
            if (e.ProgressPercentage == 9950)
            {
                timerCapture.Stop();
                DisplayImageInPictureBox();

            }

            if (e.ProgressPercentage == 9981)
            {
                toolStripStatusLabel2.Content = "Flipping and waiting...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 6666)
            {
                toolStripStatusLabel2.Content = "Impossible to flip...";
                toolStripStatusLabel3.Content = "";
            }


            if (e.ProgressPercentage == 9982)
            {
                toolStripStatusLabel2.Content = "Imaging...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9983)
            {
                toolStripStatusLabel2.Content = "Astrometry...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9984)
            {
                // The return target is formatted from the saved flip coordinates: RA from hours,
                // DEC from degrees.
                toolStripStatusLabel2.Content = "Pointing to RA: " + utilitaireASCOM.HoursToHMS(_MeridianFlipRA) + " DEC: " + utilitaireASCOM.DegreesToDMS(_MeridianFlipDEC, ":", ":", "");
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9985)
            {
                toolStripStatusLabel2.Content = "End Of Auto Meridian Flip...";
                toolStripStatusLabel3.Content = "";
            }
        }

        //------------------------------------------------------   Controls to move telescope   -----------------------------------------------------------------

        //Button goN event
        private void buttonGoN_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // North jog: moves the secondary (declination) axis at +_usedSpeed. Only a null check
            // is made, so the mount must already be connected. DisplayCoords then copies the
            // current position into the GOTO boxes, replacing any target typed there.
            if (MyTelescope == null)
            {
                return;
            }

            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, _usedSpeed);

            DisplayCoords();

        }
        /// <summary>
        /// Sends the same command as the bubbling north handler; this tunnelling handler runs
        /// first.
        /// </summary>
        private void buttonGoN_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, _usedSpeed);

            DisplayCoords();
        }

        /// <summary>
        /// A rate of 0 stops the axis in MoveAxis, and both mouse-up handlers of each button send
        /// it.
        /// </summary>
        private void buttonGoN_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, 0);

            DisplayCoords();
        }
        private void buttonGoN_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, 0);

            DisplayCoords();

        }


        //Button goS event
        private void buttonGoS_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            // South uses the same axis with the rate negated.
            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, -_usedSpeed);


            DisplayCoords();

        }
        private void buttonGoS_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, 0);
            DisplayCoords();
        }
        private void buttonGoS_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, -_usedSpeed);

            DisplayCoords();
        }

        private void buttonGoS_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisSecondary, 0);

            DisplayCoords();
        }


        //Button goW event
        private void buttonGoW_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            // West on the primary (RA) axis: this bubbling handler sends +_usedSpeed.
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, _usedSpeed);

            DisplayCoords();

        }
        private void buttonGoW_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, 0);

            DisplayCoords();
        }

        private void buttonGoW_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            // The tunnelling west handler sends -_usedSpeed, while the bubbling west handler sends
            // +_usedSpeed; this one runs first.
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, -_usedSpeed);

            DisplayCoords();
        }

        private void buttonGoW_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, 0);

            DisplayCoords();
        }
        //Button goE event
        private void buttonGoE_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            // East on the primary axis: this bubbling handler sends -_usedSpeed.
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, -_usedSpeed);

            DisplayCoords();

        }
        private void buttonGoE_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, 0);

            DisplayCoords();

        }

        private void buttonGoE_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            // The tunnelling east handler sends +_usedSpeed, the opposite sign to the bubbling
            // east handler, and runs first.
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, _usedSpeed);

            DisplayCoords();
        }

        private void buttonGoE_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }
            MyTelescope.MoveAxis(TelescopeAxes.axisPrimary, 0);

            DisplayCoords();
        }
        /// <summary>
        /// Maps the selected index back to a rate. On disconnect, speedsRA is cleared before the
        /// combo items, so if clearing the items raises this handler with no selection, the Count
        /// test returns before the null SelectedItem is cast.
        /// </summary>
        private void comboBoxSpeeds_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (speedsRA.Count != 0)
            {
                _usedSpeed = speedsRA[(int)comboBoxSpeeds.SelectedItem];
            }
        }

        //------------------------------------------------------   PHD2 Controls   -----------------------------------------------------------------

        private static void WaitForSettleDone(Guider guider)
        {
            // Polls the guider once a second until CheckSettling reports Done. There is no timeout
            // here, and any exception from CheckSettling propagates to the caller.
            while (true)
            {
                var checkSettleResult = guider.CheckSettling();

                if (checkSettleResult.Done)
                {
                    break;
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reports whether the guider is guiding and mirrors the answer in checkBoxGuiding. Each
        /// call reconnects, reads the current equipment profile and connects that equipment before
        /// asking IsGuiding. A failure in any of those steps returns false and leaves the checkbox
        /// unchanged, as does having no guider at all. It writes to controls, so it must be called
        /// on the UI thread.
        /// </summary>
        public bool getPHD2GuidingState()
        {
            bool res = false;

            if (_guider != null)
            {
                //connect to phd2

                try
                {               
                    // Connect runs on every check, so a connection lost since the last call is
                    // reopened; failing here means the guider program cannot be reached.
                    _guider.Connect();

                }
                catch (Exception)
                {

                    return res;
                }

                //connect to PHD2
                var profile = "";
                try
                {
                    profile = _guider.GetEquipmentProfile();
                }
                catch (Exception)
                {
                    return false;
                }


                try
                {
                    // ConnectEquipment is sent with the profile read just before, so every state
                    // check also asks the guider to connect that profile's equipment.
                    _guider.ConnectEquipment(profile);

                }
                catch (Exception)
                {
                    return false;
                }



                // Only this branch updates the guiding checkbox: Orange with "off" text, or Lime
                // with "on" text.
                if (!_guider.IsGuiding())
                {

                    res = false;
                    checkBoxGuiding.IsChecked = false;
                    checkBoxGuiding.Content = "Guiding is OFF";
                    checkBoxGuiding.Background = System.Windows.Media.Brushes.Orange;


                }
                else
                {
                    res = true;
                    checkBoxGuiding.IsChecked = true;
                    checkBoxGuiding.Content = "Guiding is ON";
                    checkBoxGuiding.Background = System.Windows.Media.Brushes.Lime;
                }
            }

            return res;

        }

        private void buttonPHD2status_Click(object sender, RoutedEventArgs e)
        {
            getPHD2GuidingState();

        }

        //Connect to and PHD2 Eventstart guiding
        private async void buttonPHDConnect_Click(object sender, RoutedEventArgs e)
        {
           
            // Only one guider client exists at a time; Disconnect or Exit must clear _guider
            // before a new one can be created.
            if (_guider != null)
            {
                MessageBox.Show("PHD2 is already connected");
                return;

            }

                //connect to phd2; the guider stays open until Disconnect or Exit
                _guider = guider.Guider.Factory("localhost", 1);
                {

                try
                {                  
                    // If the guider program cannot be reached, the client is disposed and the
                    // field cleared, so the next click can try again.
                    _guider.Connect();


                }

                catch (Exception)
                {
                    MessageBox.Show("PHD2 is not running!");

                    _guider.Dispose();
                    _guider = null;
                    return;
                }



                // Parsed one after another with the current culture. When one fails, the earlier
                // ones keep their new values, the later ones keep their previous values, and
                // connecting continues after the message. For example, a bad settle time updates
                // _settlePixels but leaves _settleTime and _settleTimeout unchanged.
                try
                {
                    _settlePixels = Double.Parse(textBoxDitherPixel.Text);
                    _settleTime = Double.Parse(textBoxDitherTime.Text);
                    _settleTimeout = Double.Parse(textBoxDitherTimeOut.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please check dithering parameters");
                }


                //connect to PHD2
                var profile = "";
                try
                {
                    profile = _guider.GetEquipmentProfile();
                }
                catch (Exception)
                {
                    // On this return and the next, _guider stays assigned, so a later click
                    // reports that it is already connected; Disconnect clears it.
                    MessageBox.Show("Not able to get profile. Please set and launch guiding from PHD2 side");
                    return;
                }

                try
                {
                    _guider.ConnectEquipment(profile);

                }
                catch (Exception)
                {
                    MessageBox.Show("Not able to connect equipment. Please set and launch guiding from PHD2 side");
                    return;
                }
                buttonPHDConnect.Background = System.Windows.Media.Brushes.Lime;



                //start PHD2 guiding
                if (!getPHD2GuidingState())
                {


                    // getPHD2GuidingState has just refreshed the guiding box. When guiding is off
                    // the user may start it; PHD2Guide then uses its fixed settle values, not the
                    // ones parsed above.
                    var dialogResult = System.Windows.Forms.MessageBox.Show("Guiding Off, do you want to start guiding?", "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);


                    if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                    {
                        await PHD2Guide(_guider);

                    }
                }
                return;
            }        
        }

        /// <summary>
        /// Closes and disposes the client, resets the connect button and the guiding checkbox, and
        /// clears _guider, so every check that needs a guider fails until the next connect.
        /// </summary>
        private void buttonDisconnectPHD_Click(object sender, RoutedEventArgs e)
        {

            if (_guider != null)
            {

                // Close ends the connection before Dispose releases the client.
                _guider.Close();
                _guider.Dispose();

                buttonPHDConnect.Background = System.Windows.Media.Brushes.DarkOrange;
                checkBoxGuiding.Content = "";
                checkBoxGuiding.IsChecked = null;
                checkBoxGuiding.Background = System.Windows.Media.Brushes.DarkGray;
                _guider = null;


            }

        }
        /// <summary>
        /// Starts guiding with fixed settle values of 2, 10 and 100 and returns without waiting for
        /// the settle. It is declared async but contains no await, so it runs to completion before
        /// the caller's await resumes.
        /// </summary>
        private async Task PHD2Guide(Guider g)
        {
            //Starts capturing

            double settlePixels = 2;
            double settleTime = 10;
            double settleTimeout = 100;

            g.Connect();

            g.Guide(settlePixels, settleTime, settleTimeout);



        }


        //-----------------------------------------------Controls for dithering

        private void checkBoxActivateDithering_Checked(object sender, RoutedEventArgs e)
        {
            // The flag is read at series start for the interval check and before each frame in the
            // capture loop, so toggling it during a series affects the next frame.
            if (checkBoxActivateDithering.IsChecked.Value)
            {

                _isDitherActivated = true;
            }
        }

        private void checkBoxActivateDithering_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!checkBoxActivateDithering.IsChecked.Value)
            {
                _isDitherActivated = false;
            }
        }


        //--------------------------------------------Controls for the mount--------------------------------------------------------

        private void DisplayCoords()
        {
            // Copies the mount's position into the six GOTO text boxes by splitting the formatted
            // strings at ':'; an RA formatted as "05:34:32" gives "05", "34" and "32". When
            // automatic meridian flip is on, the RA boxes and textBoxDECmin hold the culmination
            // time and the flip delay, so this also overwrites those inputs.
            string strRA = utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension);


            //affect RA Decl to labels

            textBoxRAHH.Text = strRA.Split(':')[0];
            textBoxRAMM.Text = strRA.Split(':')[1];
            textBoxRASS.Text = strRA.Split(':')[2];

            string strDEC = utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", "");
            textBoxDECdeg.Text = strDEC.Split(':')[0];
            textBoxDECmin.Text = strDEC.Split(':')[1];
            textBoxDECsec.Text = strDEC.Split(':')[2];

        }

        /// <summary>
        /// Slews to the coordinates typed in the six boxes. Unlike buttonGoToStar_Click there is no
        /// J2000 conversion: the values go to the mount as typed.
        /// </summary>
        private void Goto()
        {
            //Go to tartget RA Dec
            string hh = textBoxRAHH.Text;
            string mm = textBoxRAMM.Text;
            string ss = textBoxRASS.Text;

            StringBuilder strRA = new StringBuilder();
            strRA.Append(hh);
            strRA.Append(":");
            strRA.Append(mm);
            strRA.Append(":");
            strRA.Append(ss);

            // The three RA fields are joined as "hh:mm:ss" and parsed as a time span. "5:34:32"
            // gives 5 + 34/60 + 32/3600 = 5.5756 hours.
            TimeSpan t = TimeSpan.Parse(strRA.ToString());

            double rah = t.TotalHours;

            string deg = textBoxDECdeg.Text;
            string min = textBoxDECmin.Text;
            string sec = textBoxDECsec.Text;
            strRA.Clear();
            strRA.Append(deg);
            strRA.Append(":");
            strRA.Append(min);
            strRA.Append(":");
            strRA.Append(sec);

            // The DEC fields are joined the same way, and "45:30:00" gives 45.5 degrees. A parse
            // failure throws to buttonGOTO_Click, which shows its message.
            double decl = utilitaireASCOM.DMSToDegrees(strRA.ToString());


            //save coordinates for meridian flip if activated
            _MeridianFlipRA = rah;
            // The target is saved before the slew, so it remains the flip return point even if the
            // slew call throws.
            _MeridianFlipDEC = decl;


            try
            {
                // The finally block runs straight afterwards, so the button always ends DarkGray;
                // during the slew the one-second timer turns it Lime from MyTelescope.Slewing.
                buttonGOTO.Background = System.Windows.Media.Brushes.Lime;
                MyTelescope.SlewToCoordinatesAsync(rah, decl);
            }
            catch (Exception e)
            {
                buttonGOTO.Background = System.Windows.Media.Brushes.DarkOrange;
                MessageBox.Show(e.Message);
            }
            finally { buttonGOTO.Background = System.Windows.Media.Brushes.DarkGray; }
        }

        private void buttonMountChoice_Click(object sender, RoutedEventArgs e)
        {
            // The chooser opens on the last used ProgID. Each accepted choice creates a new
            // Telescope; the earlier instance is not disconnected here but stays in ascomObjects
            // until Exit_Click.
            mountName = Telescope.Choose(_lastTelescopeUsed);
            if ("".Equals(mountName))
            {
                return;
            }

            //Save actual browsed telescope for future use
            _lastTelescopeUsed = mountName;



            MyTelescope = new Telescope(mountName);
            ascomObjects.Add(MyTelescope);

            //save new browsed telescope inti section
            ConfigurationManager.RefreshSection("appSettings");
            // Writes the choice into the executable's configuration file. The key must already
            // exist, because Settings[key] is null for a missing key.
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configFile.AppSettings.Settings["LAST_TELESCOPE_USED"].Value = _lastTelescopeUsed;
            configFile.AppSettings.SectionInformation.ForceSave = true;
            configFile.Save(ConfigurationSaveMode.Modified);
        }

        private void buttonConnectMount_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the connection. Connecting fills the jog speeds, disables the chooser and
            // seeds selectedObject with the current position; disconnecting undoes the first two.
            if (MyTelescope == null) { return; }
            if (!MyTelescope.Connected)
            {
                try
                {
                    // Setting Connected makes the driver open the mount. If the driver throws, the
                    // message is shown and nothing else changes.
                    MyTelescope.Connected = true;
                }
                catch (Exception)
                {

                    MessageBox.Show("No Telescop detected");
                    return;

                }
                buttonConnectMount.Background = System.Windows.Media.Brushes.Lime;
                //Display RA and Decl
                buttonMountChoice.IsEnabled = false;


                DisplayCoords();

                // A "current" entry built from the present position, so Go To Star and Sync have
                // coordinates before any catalogue object is chosen. HoursToHMS gives the RA as
                // hh:mm:ss text, which those handlers parse back with TimeSpan.Parse.
                selectedObject = new SkyObject();
                selectedObject._name = "current";
                selectedObject._RA = utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension);
                selectedObject._DEC = utilitaireASCOM.DegreesToDMS(MyTelescope.Declination);



                // The track button turns Lime only if the mount is already tracking; otherwise it
                // keeps its XAML colour.
                if (MyTelescope.Tracking)
                {
                    buttonTrack.Background = System.Windows.Media.Brushes.Lime;
                }



                // A reconnect after a disconnect starts from empty lists, because the disconnect
                // branch clears both.
                speedsRA = Utils.EditSpeeds(MyTelescope, "RA");

                int i = 0;
                foreach (var speedRa in speedsRA)
                {
                    comboBoxSpeeds.Items.Add(i);
                    i++;
                }
            }
            else
            {

                // speedsRA is cleared before comboBoxSpeeds, so the selection handler raised by
                // Items.Clear returns at its Count test.
                speedsRA.Clear();
                comboBoxSpeeds.Items.Clear();

                MyTelescope.Connected = false;
                buttonConnectMount.Background = System.Windows.Media.Brushes.DarkOrange;
                buttonMountChoice.IsEnabled = true;


            }
        }

        private async void buttonPark_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteParkAsync();
        }

        /// <summary>
        /// Toggles park. Tracking is switched off first, then the mount parks or unparks and the
        /// button shows the new state. Progress code 9976 calls it after the last frame when
        /// auto-park is on.
        /// </summary>
        private void ExecutePark()
        {
            if (MyTelescope == null)
            {
                return;
            }
            if (!MyTelescope.Connected)
            {
                return;
            }

            //Disable tracking and change traking button color
            MyTelescope.Tracking = false;
            buttonTrack.Background = System.Windows.Media.Brushes.DarkGray;

            //Test if telescope is parked and change Park button display
            if (MyTelescope.AtPark == false)
            {
                //Park the telescope

                try
                {
                    buttonPark.Background = System.Windows.Media.Brushes.Yellow;
                    buttonPark.Content = "Parked";
                    // Park is called after the button already shows the parked state; an exception
                    // is shown as a message.
                    MyTelescope.Park();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }
            else
            {
                buttonPark.Background = System.Windows.Media.Brushes.DarkGray;
                buttonPark.Content = "UnParked";

                MyTelescope.Unpark();

            }
        }

        /// <summary>
        /// Same steps as ExecutePark, used by the park button. It has no await, so it runs
        /// synchronously on the UI thread.
        /// </summary>
        private async Task ExecuteParkAsync()
        {
            if (MyTelescope == null)
            {
                return;
            }

            if (!MyTelescope.Connected)
            {
                return;
            }


            //Disable tracking and change traking button color
            MyTelescope.Tracking = false;
            buttonTrack.Background = System.Windows.Media.Brushes.DarkGray;

            //Test if telescope is parked and change Park button display
            if (MyTelescope.AtPark == false)
            {
                //Park the telescope

                try
                {
                    buttonPark.Background = System.Windows.Media.Brushes.Yellow;
                    buttonPark.Content = "Parked";
                    MyTelescope.Park();


                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }
            else
            {
                buttonPark.Background = System.Windows.Media.Brushes.DarkGray;
                buttonPark.Content = "UnParked";

                MyTelescope.Unpark();

            }
        }

        /// <summary>
        /// Toggles tracking, and refuses while the mount is parked. Switching tracking on also
        /// refreshes the GOTO boxes from the mount.
        /// </summary>
        private void buttonTrack_Click(object sender, RoutedEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            if (MyTelescope.AtPark)
            {
                MessageBox.Show("Telescope at park, please unpark");
                return;
            }

            if (!MyTelescope.Tracking)
            {

                MyTelescope.Tracking = true;
                buttonTrack.Background = System.Windows.Media.Brushes.Lime;

                //Display RA and Decl
                DisplayCoords();
                return;
            }
            else
            {
                MyTelescope.Tracking = false;
                buttonTrack.Background = System.Windows.Media.Brushes.DarkGray;
            }
        }

        /// <summary>
        /// The GOTO button has two roles. With CheckBoxCurrentRA unchecked it slews to the typed
        /// coordinates; when checked it only validates and saves the meridian-flip inputs. A slew
        /// needs tracking on and the mount unparked.
        /// </summary>
        private async void buttonGOTO_Click(object sender, RoutedEventArgs e)
        {

            //Configure as meridian flip parameter if checkbox is checked

            if (!CheckBoxCurrentRA.IsChecked.Value)
            {
                if (MyTelescope == null)
                {
                    return;
                }
                // These refusals happen before the guider is touched, so guiding keeps running
                // when a slew is refused.
                if (!MyTelescope.Tracking)
                {
                    MessageBox.Show("can not GO TO, Telescop traking is disabled");
                    return;
                }
                if (MyTelescope.AtPark)
                {
                    MessageBox.Show("can not GO TO, Telescop at Park");
                    return;
                }

                // Guiding is stopped before slewing; the second getPHD2GuidingState call refreshes
                // the guiding box after the stop.
                if (_guider != null && getPHD2GuidingState())
                {
                    _guider.StopCapture(10);

                    MessageBox.Show("PHD2 is stopped for slewing telescope");
                }


                getPHD2GuidingState();

                try
                {

                    // Goto starts an asynchronous slew, so the restart prompt below can appear
                    // while the mount is still moving.
                    Goto();
                }
                catch (Exception)
                {
                    MessageBox.Show("Error to go to. Check coordinates values or Try to sync first with hand controller");
                }

                //resume PHD2


                if (_guider != null)
                {
                    // The restart is offered only when a guider client exists; the check also
                    // refreshes the guiding box.
                    if (!getPHD2GuidingState())
                    {


                        var dialogResult = System.Windows.Forms.MessageBox.Show("Guiding Off, do you want to restart guiding?", "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);


                        if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                        {
                            await PHD2Guide(_guider);

                        }
                        else
                        { return; }
                    }


                }





            }
            else
            {
                //Check parameters
                CheckMeridianFlipParameters();
            }

        }




        //------------------------------------------Deep sky controls  -------------------------------------------

        private void comboBoxStarSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Picks the first object whose name equals the selected text, so later duplicates are
            // never selected. A null selection keeps the previous object.
            if (comboBoxStarSelector.SelectedItem == null)
            {
                return;
            }

            else
            {
                foreach (SkyObject skyObject in skyObjects)
                {
                    if (skyObject._name == comboBoxStarSelector.SelectedItem.ToString())
                    {
                        selectedObject = skyObject;
                        labelConstellation.Content = "Constellation : " + skyObject._Constellation;
                        return;
                    }

                }


            }
        }
        private void buttonAstrometry_Click(object sender, RoutedEventArgs e)
        {
            //Check if camera is connected
            if (MyCamera == null)
            {
                return;
            }

            if (!MyCamera.Connected)
            {
                MessageBox.Show("Please connect a camera first");
                return;
            }

            //Check if telescope is connected
            if (MyTelescope == null)
            {
                return;
            }

            if (!MyTelescope.Connected)
            {
                MessageBox.Show("Please connect a Mount first");
                return;
            }

            //Check if AstrometryInterface is already lauched
            if (_astrometryInterface != null)
            {
                return;
            }
            else
            {
                // The window receives the camera, the mount, the image folder and a starting point
                // of (0, 0); later clicks on the image update that point through EditTarget.
                _astrometryInterface = new AstrometryInterface(MyCamera, MyTelescope, textBoxFolderPath.Text, new AstrometryInterface.PointOfInterest(0, 0), this);
                _astrometryInterface.Show();
            }
        }
        /// <summary>
        /// Slews to the selected catalogue object. Its RA string is parsed with TimeSpan.Parse into
        /// hours and its DEC string into degrees, both taken as J2000. Transform gives the apparent
        /// position, which is set as the target and saved as the flip return point.
        /// </summary>
        private async void buttonGoToStar_Click(object sender, RoutedEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            if (!MyTelescope.Tracking)
            {
                MessageBox.Show("can not GO TO, Telescop traking is disabled");
                return;
            }
            if (MyTelescope.AtPark)
            {
                MessageBox.Show("can not GO TO, Telescop at Park");
                return;
            }


            if (_guider != null && getPHD2GuidingState())
            {
                _guider.StopCapture(10);

                MessageBox.Show("PHD2 is stopped for slewing telescope");
            }


            getPHD2GuidingState();

            // SetJ2000 takes RA in hours and DEC in degrees; RAApparent and DECApparent then give
            // the position to send to the mount.
            Transform.SetJ2000(TimeSpan.Parse(selectedObject._RA).TotalHours, utilitaireASCOM.DMSToDegrees(selectedObject._DEC));


            MyTelescope.TargetRightAscension = Transform.RAApparent;
            MyTelescope.TargetDeclination = Transform.DECApparent;

            //save coordinates for meridian flip if activated
            _MeridianFlipRA = Transform.RAApparent;
            _MeridianFlipDEC = Transform.DECApparent;

            try
            {

                // SlewToTargetAsync returns once the slew has begun, so the guiding prompt below
                // can appear while the mount is moving.
                MyTelescope.SlewToTargetAsync();


            }
            catch (Exception)
            {
                MessageBox.Show("Error to go to target. Try to sync first with hand controller");
                return;
            }

            //resume PHD2


            if (_guider != null)
            {
                if (!getPHD2GuidingState())
                {


                    var dialogResult = System.Windows.Forms.MessageBox.Show("Guiding Off, do you want to restart guiding?", "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);


                    if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                    {
                        await PHD2Guide(_guider);
                    }

                }


            }

        }

        /// <summary>
        /// Syncs the mount to the selected object's apparent position. The targets are set before
        /// the confirmation, but the sync and the new flip return point happen only when the answer
        /// is Yes.
        /// </summary>
        private void buttonSYNC_Click(object sender, RoutedEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            if (!MyTelescope.Tracking)
            {
                MessageBox.Show("Tracking must be enabled to synchronize the telescope");
                return;
            }

            if (MyTelescope.AtPark)
            {
                MessageBox.Show("Telescope must not be parked");
                return;
            }

            Transform.SetJ2000(TimeSpan.Parse(selectedObject._RA).TotalHours, utilitaireASCOM.DMSToDegrees(selectedObject._DEC));


            MyTelescope.TargetRightAscension = Transform.RAApparent;
            MyTelescope.TargetDeclination = Transform.DECApparent;

            var dialogResult = System.Windows.Forms.MessageBox.Show("Synchroniser sur " + selectedObject._name + "?", "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);

            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    _MeridianFlipRA = Transform.RAApparent;
                    _MeridianFlipDEC = Transform.DECApparent;
                    // SyncToTarget tells the mount it is pointing at the target set above;
                    // DisplayCoords then shows the corrected position in the GOTO boxes.
                    MyTelescope.SyncToTarget();
                }
                catch (Exception)
                {
                    MessageBox.Show("Error to synchronize telescope. Try to sync first with hand controller");
                    return;
                }
                DisplayCoords();

                return;
            }


            return;
        }

        /// <summary>
        /// Yes runs the full flip in MeridianFlipBackgroudWorker, No only changes the pier side on
        /// the UI thread, and Cancel does nothing. The full flip needs a connected camera and,
        /// outside snapshot mode, a guider that is guiding. It also reads the duration, image type,
        /// folder, format and plate-solver path, because the flip helpers use those fields.
        /// _objectName is not refreshed, so flip files take the name from the last series start.
        /// </summary>
        private void buttonMeridianFlip_Click(object sender, RoutedEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            var dialogResult = System.Windows.Forms.MessageBox.Show("YES = Flip with Astrometry ; NO = Simple Flip ; Cancel = exit", "--- PLEASE CHOOSE FLIP METHOD ---", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);

            //Advanced flip with astrometry and plate resolution
            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
            {

                //check if camera is connected
                if (MyCamera == null)
                {
                    MessageBox.Show("Please connect Camera");
                    return;
                }
                else
                {
                    if (!MyCamera.Connected)
                    {
                        MessageBox.Show("Please connect Camera");

                        return;
                    }

                }
                //check if guiding is activate
                if (!_isSnapshot)
                {
                    if (_guider == null)
                    {
                        MessageBox.Show("PHD2 is not connected");
                        return;
                    }
                    else
                    {
                        if (!getPHD2GuidingState())
                        {
                            MessageBox.Show("PHD2 is not guiding");
                            return;
                        }
                    }
                }


                //test image parameters data by checking button start picture parameters
                try
                {
                    // Parsed with the current culture; 0 or less is refused, as at series start.
                    _duration = Double.Parse(textBoxDuration.Text);
                    if (_duration <= 0)
                    {
                        throw new Exception("Check Duration parameter");
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Check Duration parameter");
                    return;
                }

                _imageType = comboBoxImageType.Text;
                _imagesPath = textBoxFolderPath.Text;
                _fileExtentsion = comboBoxOutputFormat.Text;

                _astapPath = ConfigurationManager.AppSettings.Get("ASTAP");


                // A click while the worker is busy is ignored. Otherwise the flag and both
                // counters are reset, so DoWork runs the sequence and each end message can show
                // once.
                if (!MeridianFlipBackgroudWorker.IsBusy)
                {
                    _isMeridianFlipping = false;
                    countErrorMF = 0;
                    countSuccessMF = 0;
                    MeridianFlipBackgroudWorker.RunWorkerAsync();
                }




            }

            //Flip on pierside
            if (dialogResult == System.Windows.Forms.DialogResult.No)
            {

                // The simple flip runs on the UI thread. It does not touch the guider and does no
                // imaging, solving or re-pointing.
                ExecuteSimpleFlip();


            }



            return;

        }

        /// <summary>
        /// Writing SideOfPier asks the mount to move to the other side of the pier. A pier side
        /// that is neither east nor west changes nothing, and a failure is shown as a message.
        /// </summary>
        private void ExecuteSimpleFlip()
        {
            try
            {
                if (MyTelescope.SideOfPier == PierSide.pierEast)
                {
                    MyTelescope.SideOfPier = PierSide.pierWest;
                }
                else if (MyTelescope.SideOfPier == PierSide.pierWest)
                {
                    MyTelescope.SideOfPier = PierSide.pierEast;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Impossible to flip");
                return;
            }
        }

        private void CheckBoxAutoPark_Checked(object sender, RoutedEventArgs e)
        {
            _isAutoPark = true;
        }

        private void CheckBoxAutoPark_Unchecked(object sender, RoutedEventArgs e)
        {
            _isAutoPark = false;
        }


        //-------------------------------------------------Controls for camera parameters-------------------------------
        private void buttonCameraChoice_Click(object sender, RoutedEventArgs e)
        {
            // Same chooser pattern as the mount: the last ProgID is preselected, "" means
            // cancelled, and the earlier camera stays in ascomObjects.
            cameraName = Camera.Choose(_lastCameraUsed);
            if ("".Equals(cameraName))
            {
                return;
            }

            //instanciate camera object
            MyCamera = new Camera(cameraName);
            ascomObjects.Add(MyCamera);


            //Save actual browsed camera for future use
            _lastCameraUsed = cameraName;

            //save new browsed camera inti section
            ConfigurationManager.RefreshSection("appSettings");
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configFile.AppSettings.Settings["LAST_CAMERA_USED"].Value = _lastCameraUsed;
            configFile.AppSettings.SectionInformation.ForceSave = true;
            configFile.Save(ConfigurationSaveMode.Modified);


        }

        /// <summary>
        /// Toggles the camera connection. While connected the chooser button is disabled;
        /// disconnecting also clears the temperature box, which the timer no longer updates.
        /// </summary>
        private void buttonConnectCamera_Click(object sender, RoutedEventArgs e)
        {
            if (MyCamera == null) { return; }
            if (!MyCamera.Connected)
            {
                try
                {
                    MyCamera.Connected = true;

                }
                catch (Exception)
                {
                    MessageBox.Show("No Camera detected");
                    return;

                }
                buttonConnectCamera.Background = System.Windows.Media.Brushes.Lime;
                buttonCameraChoice.IsEnabled = false;
            }
            else
            {
                MyCamera.Connected = false;
                buttonConnectCamera.Background = System.Windows.Media.Brushes.DarkOrange;
                buttonCameraChoice.IsEnabled = true;
                //Clear Camera temperature textbox              
                textBoxSensorTemp.Text = "";
            }
        }

        /// <summary>
        /// The cooling window needs a camera that can both report cooler power and set the sensor
        /// temperature; only one such window is open at a time.
        /// </summary>
        private void buttonCoolingInterface_Click(object sender, RoutedEventArgs e)
        {
            //Check if camera is connected
            if (MyCamera == null)
            {
                return;
            }
            if (!MyCamera.Connected)
            {
                return;
            }

            //Test if camera has cooler
            if (!MyCamera.CanGetCoolerPower || !MyCamera.CanSetCCDTemperature)
            {
                MessageBox.Show("Camera has no cooler");
                return;
            }

            //Check if CoolingForm is already lauched
            if (_coolingInterface != null)
            {
                return;
            }
            else
            {
                _coolingInterface = new CoolingInterface(MyCamera, this);
                _coolingInterface.Show();
            }
        }


        /// <summary>
        /// Same checks as the cooling window. The warming window can also be started by progress
        /// code 9976 at auto-park, if it is open.
        /// </summary>
        private void buttonWarmingInterface_Click(object sender, RoutedEventArgs e)
        {
            //Check if camera is connected
            if (MyCamera == null)
            {
                return;
            }

            if (!MyCamera.Connected)
            {
                return;
            }

            //Test if camera has cooler
            if (!MyCamera.CanGetCoolerPower || !MyCamera.CanSetCCDTemperature)
            {
                MessageBox.Show("Camera has no cooler");
                return;
            }

            //Check if WarmingForm is already lauched
            if (_warmingInterface != null)
            {
                return;
            }
            else
            {
                _warmingInterface = new WarmingInterface(MyCamera, this);
                _warmingInterface.Show();
            }
        }

        //--------------------------------------------Controls for picture acquisition-------------------------------------------------------

        //Buton to get image directory
 
        private void buttonFolderPath_Click(object sender, RoutedEventArgs e)
        {
            // Saves the folder in LAST_IMAGE_DIRECTORY but leaves _imagesPath unchanged; the text
            // box is copied into _imagesPath when a series or a flip starts.
            FolderBrowserDialog choixRepertoire = new FolderBrowserDialog();
            choixRepertoire.ShowNewFolderButton = true;
            if (choixRepertoire.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                textBoxFolderPath.Text = choixRepertoire.SelectedPath;
                Environment.SpecialFolder rootFolder = choixRepertoire.RootFolder;

                //save new browsed directory inti section
                ConfigurationManager.RefreshSection("appSettings");
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configFile.AppSettings.Settings["LAST_IMAGE_DIRECTORY"].Value = choixRepertoire.SelectedPath;
                configFile.AppSettings.SectionInformation.ForceSave = true;
                configFile.Save(ConfigurationSaveMode.Modified);
            }
        }

        //Launch image acquisition

        private void buttonStartPicture_Click(object sender, RoutedEventArgs e)
        {
            //Exit if a Capture is running, before any setting of the running capture is changed
            if (CaptureBackgroundWorker.IsBusy)
            {
                MessageBox.Show("A capture is running, please cancel first if needed");
                return;
            }

            // InitAcquisitionSettings runs first (guider, duration, dither interval, counters,
            // flip time), then CheckForCorrectSettings (camera, exposure limits, binning, repeat
            // count, name). The first exception is shown and the series does not start, but
            // settings already applied stay applied.
            try
            {
                //Check if initials settings are OK before start capturing
                InitAcquisitionSettings();
                CheckForCorrectSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);

                return;
            }

            // The series starts only after both checks pass; the IsBusy test above keeps
            // RunWorkerAsync from being called on a running worker, where it would throw.
            _isAcquisitionStarted = true;
            buttonStopPicture.Background = System.Windows.Media.Brushes.DarkGray;
            CaptureBackgroundWorker.RunWorkerAsync();
        }


        /// <summary>
        /// Cancels in this order: StopExposure ends the camera exposure, CancelAsync flags the
        /// worker, and _isAcquisitionAborted ends the per-second wait. The worker then stops at its
        /// next cancellation check. Nothing happens when no series is running.
        /// </summary>
        private void buttonStopPicture_Click(object sender, RoutedEventArgs e)
        {

            //Exit if a Capture is running
            if (CaptureBackgroundWorker.IsBusy)
            {
                //Stop any camera operation, background process and tell user than Acquisition is cancelled
                _isAcquisitionStarted = false;

                buttonStartPicture.Background = System.Windows.Media.Brushes.DarkGray;
                buttonStopPicture.Background = System.Windows.Media.Brushes.Red;

                MyCamera.StopExposure();

                CaptureBackgroundWorker.CancelAsync();
                _isAcquisitionAborted = true;

                // The worker's Cancelled branch shows its own message box later.
                toolStripStatusLabel1.Content = "Acquisition Aborted";

                return;
            }
        }


        //Check if camera is correctly connected
        private void CheckForCorrectSettings()
        {
            // Checks the camera and applies binning and sizes to it. Each failure throws an
            // Exception whose message buttonStartPicture_Click shows.
            if (MyCamera == null)
            {
                throw new Exception("Camera Not Connected");
            }

            if (!MyCamera.Connected)
            {
                throw new Exception("Camera Not Connected");
            }

            //Test if duration is within min and max values allowed by camera if interface number is 2
            if (MyCamera.InterfaceVersion == 2)
            {
                // Parsed like _duration, with the current culture. The limits are checked only for
                // interface version 2 drivers.
                if ((Double.Parse(textBoxDuration.Text) < MyCamera.ExposureMin))
                {
                    // ExposureMin and ExposureMax are in seconds, the same unit as the duration
                    // box.
                    throw new Exception("Invalid duration, minimum = " + MyCamera.ExposureMin.ToString());
                }

                if ((Double.Parse(textBoxDuration.Text) > MyCamera.ExposureMax))
                {
                    throw new Exception("Invalid duration, maximum = " + MyCamera.ExposureMax.ToString());
                }
            }

            //Test if user make asymetric binning but not allowed
            if (textBoxBinX.Text != textBoxBinY.Text && MyCamera.CanAsymmetricBin == false)
            {
                // The binning texts are compared as strings, so "1" and "01" count as different.
                throw new Exception("Asymetric Binning forbiden by driver");
            }

            //Test binning
            try
            {
                // Binning is applied to the driver here, and NumX and NumY become the full sensor
                // size divided by the binning using integer division: 4656 / 2 = 2328, 4655 / 2 =
                // 2327. A value the driver rejects, or text that is not a number, gives the
                // binning message.
                MyCamera.BinX = Int16.Parse(textBoxBinX.Text);
                MyCamera.BinY = Int16.Parse(textBoxBinY.Text);
                MyCamera.NumX = MyCamera.CameraXSize / MyCamera.BinX;
                MyCamera.NumY = MyCamera.CameraYSize / MyCamera.BinY;
            }
            catch (Exception)
            {
                throw new Exception("Please Check Binning parameters");
            }

            //Test Repeat parameter
            try
            {
                // Non-numeric text throws a FormatException, whose own message is shown. Negative
                // values are refused; 0 is allowed.
                _acquisitionNumber = Int32.Parse(textBoxRepeat.Text);
                if (_acquisitionNumber < 0)
                {
                    throw new Exception("Repeat parameter incorrect");
                }
            }
            catch (Exception)
            {
                throw;
            }

            //Test object name
            try
            {
                Regex regex = new Regex("[A-Za-z0-9 ]{0,20}");
                if (!regex.IsMatch(textBoxObjectName.Text))
                {
                    throw new Exception("Invalid Object Name");
                }

                // The accepted name becomes the file-name prefix and the OBJECT value.
                _objectName = textBoxObjectName.Text;

            }
            catch (Exception)
            {
                throw new Exception("Invalid Object Name");
            }
        }


        /// <summary>
        /// Copies the series settings from the window and resets per-series state. Outside snapshot
        /// mode, a guider must exist and report guiding.
        /// </summary>
        private void InitAcquisitionSettings()
        {
            //check if guiding is activate
            if (!_isSnapshot)
            {
                // This check runs before any field is changed, so a missing guider leaves the
                // previous series settings as they were.
                if (_guider == null)
                {
                    throw new Exception("Please connect PHD2");
                }
                else
                {
                    if (!getPHD2GuidingState())
                    {
                        throw new Exception("PHD2 is not guiding");
                    }
                }
            }

            //Affect values to imaging variables
            _imageType = comboBoxImageType.Text;
            _imagesPath = textBoxFolderPath.Text;
            // Resets the loop start and the abort and flip flags, so a new series starts at frame
            // 0 even after an aborted one.
            _currentAcquisition = 0;
            _isAcquisitionAborted = false;
            _isMeridianFlipping = false;
            try
            {
                _duration = Double.Parse(textBoxDuration.Text);

                if (_duration <= 0)
                {
                    throw new Exception("Check Duration parameter");
                }
            }
            catch (Exception)
            {
                throw new Exception("Check Duration parameter");
            }

            try
            {
                // Parsed even when dithering is off, so a non-number still stops the start.
                _ditherOnImage = Int32.Parse(textBoxDitherImage.Text);

                // Dithering every 0 images would divide by zero in the capture loop.
                if (_isDitherActivated && _ditherOnImage == 0)
                {
                    throw new Exception("Check dither on image parameter");
                }
            }
            catch (Exception)
            {
                throw new Exception("Check dither on image parameter");
            }

            // The format is read from the combo box text, including the leading dot.
            _fileExtentsion = comboBoxOutputFormat.Text;

            //Init capture process
            _isBusy = false;

            //Init Info and counters
            countError = 0;
            // The counters go back to 0 so this series can show its own end message.
            countCancel = 0;
            countSuccess = 0;
            toolStripStatusLabel1.Content = "";
            toolStripStatusLabel2.Content = "";
            toolStripStatusLabel3.Content = "";

            //Convert DEC culmination in automatic meridian time
            ConvertCulminationToTime();

            // The plate-solver path that Astrometry uses during automatic flips.
            _astapPath = ConfigurationManager.AppSettings.Get("ASTAP");
        }

        /// <summary>
        /// Keeps the format field in step with the combo box; the series and the flip also reread
        /// the text when they start.
        /// </summary>
        private void comboBoxOutputFormat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //Read type selected
            _fileExtentsion = comboBoxOutputFormat.Text;
        }


        private void checkBoxSnapshot_Checked(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked to its current value raises no new Checked event. Snapshot mode
            // skips the guider in both series and flips.
            checkBoxSnapshot.IsChecked = true;
            _isSnapshot = true;
        }

        private void checkBoxSnapshot_Unchecked(object sender, RoutedEventArgs e)
        {
            checkBoxSnapshot.IsChecked = false;
            _isSnapshot = false;
        }



        private void buttonStopGoTo_Click(object sender, RoutedEventArgs e)
        {
            if (MyTelescope == null)
            {
                return;
            }

            if (!MyTelescope.Connected)
            {
                return;
            }
            // AbortSlew stops a GOTO in progress, and the GOTO boxes then show where the mount
            // stopped.
            MyTelescope.AbortSlew();
            DisplayCoords();
        }

        private void comboBoxImageType_SelectionChanged_1(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (MyCamera != null)
            {
                if (MyCamera.Connected)
                {
                    // Sets the object name for calibration frames: "Flat Frame" gives "FLAT",
                    // "Bias Frame" "OFFSET" and "Dark Frame" "DARK". Light and tricolor choices
                    // remove those words, so "M31DARK" becomes "M31". Nothing happens without a
                    // connected camera, and the items must be ComboBoxItem with string content for
                    // the cast to work.
                    string selectedItem = (((sender as System.Windows.Controls.ComboBox).SelectedItem as System.Windows.Controls.ComboBoxItem).Content as string);
                    if (selectedItem == "Light Frame") { textBoxObjectName.Text = textBoxObjectName.Text.Replace("FLAT", "").Replace("DARK", "").Replace("OFFSET", ""); }
                    if (selectedItem == "Tricolor Image") { textBoxObjectName.Text = textBoxObjectName.Text.Replace("FLAT", "").Replace("DARK", "").Replace("OFFSET", ""); }
                    if (selectedItem == "Flat Frame") { textBoxObjectName.Text = "FLAT"; }
                    if (selectedItem == "Bias Frame") { textBoxObjectName.Text = "OFFSET"; }
                    if (selectedItem == "Dark Frame") { textBoxObjectName.Text = "DARK"; }
                }
            }
        }


        //------------------------------------------Controls for auto Focus

        private void buttonAutoFocus_Click(object sender, RoutedEventArgs e)
        {
            //test if focuser is connected
            if (MyFocuser == null)
            {
                MessageBox.Show("Focuser is not connected");
                return;
            }

            if (!MyFocuser.Connected)
            {
                MessageBox.Show("Focuser is not connected");
                return;
            }

            //test if camera is connected
            if (MyCamera == null)
            {
                MessageBox.Show("Camera is not connected");
                return;
            }

            if (!MyCamera.Connected)
            {
                MessageBox.Show("Camera is not connected");
                return;
            }

            // Only one auto-focus window is open at a time. It receives the focuser, the camera
            // and the mount, which may still be null.
            if (_autoFocusInterface != null)
            {
                return;
            }
            else
            {
                _autoFocusInterface = new AutoFocusInterface(MyFocuser, MyCamera, MyTelescope, this);
                _autoFocusInterface.Show();

            }
        }



        //------------------------------------------Controls for conversion images
        private int GetBitPerSample()
        {

            // Maps the camera's MaxADU to a bit depth: 255 gives 8, 4095 gives 12, 16383 or 16384
            // gives 14, and 65535 gives 16. Any other value, such as 1023, gives 8. Each call
            // reads MaxADU from the driver again, and callers call this several times per image.
            var res = MyCamera.MaxADU;

            if (res == 255)
                return 8;

            if (res == 4095)
                return 12;

            if (res == 16384 || res == 16383)
                return 14;

            if (res == 65535)
                return 16;

            return 8;

        }

        //QHYCCD 2600 is 12 bit camera and return 2^16 in maxADU

        private int GetBitPerSampleQHYCCD()
        {

            // Same table, keyed by the full-well capacity rounded to an integer: 4095.3 rounds to
            // 4095 and gives 12.
            var res = (int)Math.Round(MyCamera.FullWellCapacity, 0);
            if (res == 255)
                return 8;

            if (res == 4095)
                return 12;

            if (res == 16384 || res == 16383)
                return 14;

            if (res == 65535)
                return 16;

            return 8;

         }




        private string Get_FILTER_For_Hdr()
        {
            // Value for the FILTER header. Names[Position] needs the wheel at rest, because
            // Position is -1 while it moves.
            string filter = "clear/Default";
            if (MyFilterWheel != null)
            {
                if (MyFilterWheel.Connected)
                {
                    filter = MyFilterWheel.Names[MyFilterWheel.Position];
                }

            }
            return filter;

        }

        private double Get_BZERO_For_Hdr()
        {
            // Returns 32768 for 16-bit cameras, the same offset the 16-bit array converters
            // subtract.
            if (GetBitPerSample() == 16)
            {
                return 32768;
            }
            return 0;
        }

        //----------------------Generate names for FITS or TIFF--------------------------------------------         
        private string CreateImageName()
        {
            //filtre,yyyy(year),mm(month),dd(day),T(ourly time format seperator)hh(hours),m,mm(mminutes),s,ss(second)]
            // Format YYYYMMDDTHHMMSS
            string curYear;
            // Builds
            // "<object>_<year>_<month>_<day>_<hour>_<min>_<sec>_<filter>_<binning>_<exposure>_<temperature><extension>"
            // inside _imagesPath, using local time with two-digit month, day and time parts. For
            // object "M31" with filter "L", 2x2 binning, 120 s and -10 degrees, a FITS name ends
            // "_L_2X2_120_-10.FITS".
            string curMonth;
            string curDay;
            string curHour;
            string curMin;
            string curSec;


            // DateTime.Now is read separately for each part, so a second or minute boundary
            // between the reads can mix values.
            curYear = DateTime.Now.Year.ToString();
            curMonth = DateTime.Now.Month < 10 ? "0" + DateTime.Now.Month.ToString() : DateTime.Now.Month.ToString();
            curDay = DateTime.Now.Day < 10 ? "0" + DateTime.Now.Day.ToString() : DateTime.Now.Day.ToString();
            curHour = DateTime.Now.Hour < 10 ? "0" + DateTime.Now.Hour.ToString() : DateTime.Now.Hour.ToString();
            curMin = DateTime.Now.Minute < 10 ? "0" + DateTime.Now.Minute.ToString() : DateTime.Now.Minute.ToString();
            curSec = DateTime.Now.Second < 10 ? "0" + DateTime.Now.Second.ToString() : DateTime.Now.Second.ToString();

            // The temperature and the binning both fall back to the same "tempUnKnwn" text when
            // the driver throws. Two frames written within the same second with equal settings get
            // the same name.
            string temp = "tempUnKnwn";
            try
            {
                temp = Math.Round(MyCamera.CCDTemperature, 0).ToString();
            }
            catch (Exception)
            {
            }

            String strFilter = "clear";
            if (MyFilterWheel != null)
            {
                if (MyFilterWheel.Connected)
                {
                    strFilter = MyFilterWheel.Names[MyFilterWheel.Position];
                }
            }


            string strBining = "tempUnKnwn";
            try
            {
                strBining = string.Format("{0}X{1}", MyCamera.BinX, MyCamera.BinY);

            }
            catch (Exception)
            {
            }


            string generatedNameWithPath = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}_{10}{11}", _objectName, curYear, curMonth, curDay,
             curHour, curMin, curSec, strFilter, strBining, _effectiveDuration.ToString(), temp, _fileExtentsion);


            return System.IO.Path.Combine(_imagesPath, generatedNameWithPath);

        }

        //Overload method to create .png only image (in accordance with file Chooser)
        private string CreateImageName(string extension)
        {
            // Same pattern without the exposure field, used when the format is neither TIFF nor
            // FITS. It refreshes _imagesPath from the text box first.
            _imagesPath = textBoxFolderPath.Text;

            //filtre,yyyy(year),mm(month),dd(day),T(ourly time format seperator)hh(hours),m,mm(mminutes),s,ss(second)]
            // Format YYYYMMDDTHHMMSS
            string curYear;
            string curMonth;
            string curDay;
            string curHour;
            string curMin;
            string curSec;


            curYear = DateTime.Now.Year.ToString();
            curMonth = DateTime.Now.Month < 10 ? "0" + DateTime.Now.Month.ToString() : DateTime.Now.Month.ToString();
            curDay = DateTime.Now.Day < 10 ? "0" + DateTime.Now.Day.ToString() : DateTime.Now.Day.ToString();
            curHour = DateTime.Now.Hour < 10 ? "0" + DateTime.Now.Hour.ToString() : DateTime.Now.Hour.ToString();
            curMin = DateTime.Now.Minute < 10 ? "0" + DateTime.Now.Minute.ToString() : DateTime.Now.Minute.ToString();
            curSec = DateTime.Now.Second < 10 ? "0" + DateTime.Now.Second.ToString() : DateTime.Now.Second.ToString();

            string temp = "tempUnKnwn";
            try
            {
                temp = Math.Round(MyCamera.CCDTemperature, 0).ToString();
            }
            catch (Exception)
            {
            }

            String strFilter = "clear";
            if (MyFilterWheel != null)
            {
                if (MyFilterWheel.Connected)
                {
                    strFilter = MyFilterWheel.Names[MyFilterWheel.Position];
                }
            }


            string strBining = "tempUnKnwn";
            try
            {
                strBining = string.Format("{0}X{1}", MyCamera.BinX, MyCamera.BinY);

            }
            catch (Exception)
            {
            }


            string generatedNameWithPath = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}{10}", _objectName, curYear, curMonth, curDay,
             curHour, curMin, curSec, strFilter, strBining, temp, extension);


            return System.IO.Path.Combine(_imagesPath, generatedNameWithPath);

        }


        /// <summary>
        /// Synchronous twin of CreateImageTIFFAsync, used by Imaging during a flip. It names the
        /// file, derives the PNG name, reads ImageArray in the shape that suits the sensor type,
        /// and writes the TIFF. Sensor types other than Color, Monochrome and RGGB read nothing and
        /// write no file.
        /// </summary>
        private void CreateImageTIFF()
        {
            //Create image name
            _imageFileNameTIFF = CreateImageName();
            _imageFileNameBMP = _imageFileNameTIFF.Replace(".TIFF", ".png");

            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                // ImageArray is cast to int[,,] for colour and to int[,] otherwise; if the driver
                // returns another element type or rank, the cast throws.
                _imageRGB = (int[,,])MyCamera.ImageArray;
                CreateTiffImage();
            }

            if (MyCamera.SensorType.ToString() == "Monochrome" || MyCamera.SensorType.ToString() == "RGGB")
            {
                _imageMono = (int[,])MyCamera.ImageArray;
                CreateTiffImageMono();

            }

        }

        /// <summary>
        /// Picks the FITS writer from the sensor type and bit depth. Colour at 16 or 14 bits uses
        /// RGB16, at 12 bits RGB12, at 8 bits RGB8. Mono at 16, 14 or 12 bits uses Mono16, at 8
        /// bits Mono8. RGGB always uses RGGB16.
        /// </summary>
        private void CreateImageFITS()
        {
            //Create image name
            _imageFileNameFITS = CreateImageName();

            _imageFileNameBMP = _imageFileNameFITS.Replace(".FITS", ".png");


            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                _imageRGB = (int[,,])MyCamera.ImageArray;

                if (GetBitPerSample() == 16 || GetBitPerSample() == 14)
                {
                    Create_FITS_RGB_Image16bits();
                }
                if (GetBitPerSample() == 12)
                {
                    Create_FITS_RGB_Image12bits();
                }
                if (GetBitPerSample() == 8)
                {
                    Create_FITS_RGB_Image8bits();
                }
            }

            if (MyCamera.SensorType.ToString() == "Monochrome")
            {
                _imageMono = (int[,])MyCamera.ImageArray;
                // 14-bit data is written as 16-bit values too, like 12-bit data.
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
                Create_FITS_RGGB_Image16bits();
            }




        }

        /// <summary>
        /// Writes the PNG preview from the arrays the file step left behind, so it must run after
        /// CreateImageTIFF or CreateImageFITS. Raw RGGB data is drawn as 16-bit grey, with no
        /// colour reconstruction.
        /// </summary>
        private void CreateBitmap()
        {
            //Create name
            //Test if file type is FITS or .TIFF and read bmp name from file creator
            if (_fileExtentsion == ".FITS")
            {
                // Replace acts on the whole path, so ".FITS" appearing elsewhere in the folder or
                // object name is replaced too.
                _imageFileNameBMP = _imageFileNameFITS.Replace(".FITS", ".png");
            }
            else if (_fileExtentsion == ".TIFF")
            {
                _imageFileNameBMP = _imageFileNameTIFF.Replace(".TIFF", ".png");
            }
            else
            {
                _imageFileNameBMP = CreateImageName(".png");
            }

            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                if (GetBitPerSample() == 16)
                { Create_Bitmap_RGB16bits(_imageRGB); }

                if (GetBitPerSample() == 14)
                { Create_Bitmap_RGB14bits(_imageRGB); }

                if (GetBitPerSample() == 12)
                { Create_Bitmap_RGB12bits(_imageRGB); }

                if (GetBitPerSample() == 8)
                { Create_Bitmap_RGB8bits(_imageRGB); }
            }

            if (MyCamera.SensorType.ToString() == "Monochrome")
            {
                if (GetBitPerSample() == 16)
                {
                    Create_Bitmap_Mono_From16bits(_imageMono);
                }
                if (GetBitPerSample() == 14)
                {
                    Create_Bitmap_Mono_From14bits(_imageMono);
                }
                if (GetBitPerSample() == 12)
                {
                    Create_Bitmap_Mono_From12bits(_imageMono);
                }
                if (GetBitPerSample() == 8)
                {
                    Create_Bitmap_Mono_From8bits(_imageMono);
                }
            }

            if (MyCamera.SensorType.ToString() == "RGGB")
            {
                Create_Bitmap_Mono_From16bits(_imageMono);
            }

        }



        //-------Display created image when acquisition completed---------------------
        private void DisplayImageInPictureBox()
        {
            try
            {
                // The Uri must be absolute, so a relative _imagesPath makes this throw and the
                // default image is shown instead.
                interfaceImage.Source = new BitmapImage(new Uri(_imageFileNameBMP, UriKind.Absolute));
                // A System.Drawing copy is kept so mouse positions can be scaled to sensor pixels,
                // and so the auto-focus window can crop it. The previous copy is released, which
                // also unlocks its PNG.
                if (_displayedBitmap != null) _displayedBitmap.Dispose();
                _displayedBitmap = (Bitmap)System.Drawing.Image.FromFile(_imageFileNameBMP);

            }
            catch
            {
                DisplayDefaultImage();
            }

            // The path is shown even when the fallback image is displayed.
            toolStripStatusLabel2.Content = _imageFileNameBMP;

        }






        //-------------------------------------Asynchone write to file-------------------------------

        //Create TIFF image
        private async Task CreateImageTIFFAsync()
        {
            //Create image name
            _imageFileNameTIFF = CreateImageName();
            // Async twin of CreateImageTIFF, used by the capture loop. It has no await, so the
            // whole body runs before the Task is returned.
            _imageFileNameBMP = _imageFileNameTIFF.Replace(".TIFF", ".png");

            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                _imageRGB = (int[,,])MyCamera.ImageArray;
                CreateTiffImage();
            }

            if (MyCamera.SensorType.ToString() == "Monochrome" || MyCamera.SensorType.ToString() == "RGGB")
            {
                _imageMono = (int[,])MyCamera.ImageArray;
                CreateTiffImageMono();

            }

        }

        //Create FITS image

        private async Task CreateImageFITSAsync()
        {
            //Create image name
            _imageFileNameFITS = CreateImageName();

            // Same selection as CreateImageFITS; with no await, it completes before returning.
            _imageFileNameBMP = _imageFileNameFITS.Replace(".FITS", ".png");


            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                _imageRGB = (int[,,])MyCamera.ImageArray;

                if (GetBitPerSample() == 16 || GetBitPerSample() == 14)
                {
                    Create_FITS_RGB_Image16bits();
                }

                if (GetBitPerSample() == 12)
                {
                    Create_FITS_RGB_Image12bits();
                }
                if (GetBitPerSample() == 8)
                {
                    Create_FITS_RGB_Image8bits();
                }
            }

            if (MyCamera.SensorType.ToString() == "Monochrome")
            {
                _imageMono = (int[,])MyCamera.ImageArray;
                // 14-bit data is written as 16-bit values too, like 12-bit data.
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
                Create_FITS_RGGB_Image16bits();
            }



        }

        private async Task CreateBitmapAsync()
        {
            //Create name
            //Test if file type is FITS or .TIFF and read bmp name from file creator
            if (_fileExtentsion == ".FITS")
            {
                // Same as CreateBitmap. The capture loop creates this task after the file task has
                // finished, so the arrays and names are already set.
                _imageFileNameBMP = _imageFileNameFITS.Replace(".FITS", ".png");
            }
            else if (_fileExtentsion == ".TIFF")
            {
                _imageFileNameBMP = _imageFileNameTIFF.Replace(".TIFF", ".png");
            }
            else
            {
                _imageFileNameBMP = CreateImageName(".png");
            }

            //Read image data
            if (MyCamera.SensorType.ToString() == "Color")
            {

                // Each bit depth is tested with its own if, and every test reads MaxADU from the
                // driver again.
                if (GetBitPerSample() == 16)
                { Create_Bitmap_RGB16bits(_imageRGB); }

                if (GetBitPerSample() == 14)
                { Create_Bitmap_RGB14bits(_imageRGB); }

                if (GetBitPerSample() == 12)
                { Create_Bitmap_RGB12bits(_imageRGB); }

                if (GetBitPerSample() == 8)
                { Create_Bitmap_RGB8bits(_imageRGB); }
            }

            if (MyCamera.SensorType.ToString() == "Monochrome")
            {
                if (GetBitPerSample() == 16)
                {
                    Create_Bitmap_Mono_From16bits(_imageMono);
                }
                if (GetBitPerSample() == 14)
                {
                    Create_Bitmap_Mono_From14bits(_imageMono);
                }
                if (GetBitPerSample() == 12)
                {
                    Create_Bitmap_Mono_From12bits(_imageMono);
                }
                if (GetBitPerSample() == 8)
                {
                    Create_Bitmap_Mono_From8bits(_imageMono);
                }
            }

            if (MyCamera.SensorType.ToString() == "RGGB")
            {
                Create_Bitmap_Mono_From16bits(_imageMono);
            }

        }


        //-------------------------------FITS-------------------------

        //Create FITS image from 16bit data, RGBB (16bits)
        private void Create_FITS_RGGB_Image16bits()
        {

            // Writes raw Bayer data as a single 16-bit plane. The array is converted with the
            // 32768 offset, MakeHDU builds a primary HDU whose header already describes the array,
            // and EditHeaderRGGB16bits adds the keywords before the HDU is added and the file
            // written.
            Object destinationArrayInt16b = ConvertImageArrayMono16bits(_imageMono);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt16b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderRGGB16bits(_imageMono, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            // The using block disposes the file before the method returns, so the FITS is closed
            // before the PNG step or the plate solver reads it.
            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }

        //Create FITS image from 16bit data, Mono (16 bits)
        private void Create_FITS_Mono_Image16bits()
        {


            // The mono 16-bit path, also used for 12- and 14-bit mono cameras. Values are stored
            // with the 32768 offset, which the BZERO keyword undoes.
            Object destinationArrayInt16b = ConvertImageArrayMono16bits(_imageMono);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt16b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderMono16bits(_imageMono, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }

        //Create FITS image from 12bit data, Mono (16 Bits)
        private void Create_FITS_Mono_Image12bits()
        {

            // Same steps as the mono 16-bit writer; 12-bit values go through the same offset.
            Object destinationArrayInt16b = ConvertImageArrayMono16bits(_imageMono);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt16b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderMono16bits(_imageMono, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }


        //Create FITS image from 8bit data, Mono (8 bits)
        private void Create_FITS_Mono_Image8bits()
        {

            // 8-bit mono: values are cast to bytes without any offset, and BZERO is 0.
            Object destinationArrayInt8b = ConvertImageArrayMono8bits(_imageMono);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt8b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderMono8bits(_imageMono, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }

        //Create FITS image from 8bit data, RGB (8 bits)
        private void Create_FITS_RGB_Image8bits()
        {

            // 8-bit colour as a three-plane byte cube, with the planes in red, green, blue order.
            Object destinationArrayInt8b = ConvertImageArrayRGB8bits(_imageRGB);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt8b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderRGB8bits(_imageRGB, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }


        //Create FITS image from 16bit data, RGB (16 bits) 
        private void Create_FITS_RGB_Image16bits()
        {

            // 16-bit colour, also used for 14-bit, as a three-plane short cube with the 32768
            // offset.
            Object destinationArrayInt16b = ConvertImageArrayRGB16bits(_imageRGB);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt16b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderRGB16bits(_imageRGB, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }

        private void Create_FITS_RGB_Image12bits()
        {

            // 12-bit colour goes through ConvertImageArrayRGB12bits and the 16-bit header, so it
            // is stored exactly like 16-bit colour.
            Object destinationArrayInt16b = ConvertImageArrayRGB12bits(_imageRGB);
            global::nom.tam.fits.Fits fitsfile = new global::nom.tam.fits.Fits();
            nom.tam.fits.BasicHDU dataToAdd = global::nom.tam.fits.Fits.MakeHDU(destinationArrayInt16b);
            nom.tam.fits.Header fitsHdr = dataToAdd.Header;
            EditHeaderRGB16bits(_imageRGB, fitsHdr);
            fitsfile.AddHDU(dataToAdd);

            using (BufferedFile stream = new BufferedFile(_imageFileNameFITS, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fitsfile.Write(stream);
                stream.FlushAsync();
            }

        }

        /// <summary>
        /// Adds the offset, observation, camera and mount keywords to a header whose format
        /// keywords MakeHDU has already set. Every device value is read now, after the exposure, so
        /// OBJCTRA, OBJCTDEC, SET-TEMP and FOCUSPOS describe the state when the file is written.
        /// </summary>
        private void EditHeaderMono16bits(int[,] image, nom.tam.fits.Header hdr)
        {
            //BZERO is offset data range to that of unsigned int 16 bits=32768 
            hdr.AddValue("BZERO", 32768d, "offset data range to that of unsigned short");

            //BSCALE is default scaling factor
            hdr.AddValue("BSCALE", 1, "default scaling factor");

            // A blank or null object name is written as "ukn".
            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            // TELESCOP, OBJCTRA and OBJCTDEC fall back to "not connected" only when MyTelescope is
            // null.
            hdr.AddValue("TELESCOP", MyTelescope == null ? ("not connected") : MyTelescope.Name, "The Telescope used");

            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");


            // DATE-OBS is the UTC start time captured before StartExposure, so it differs from the
            // local time in the file name.
            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");

            // EXPTIME is the driver's LastExposureDuration rounded to whole seconds, not the
            // requested duration.
            hdr.AddValue("EXPTIME", (_effectiveDuration), "The total exposure time in seconds");

            // Pixel sizes are multiplied by the binning: 3.76 µm at 2x2 gives 7.52.
            hdr.AddValue("XPIXSZ", Math.Round(MyCamera.PixelSizeX * MyCamera.BinX, 2), "Pixel width in microns (after binning)");

            hdr.AddValue("YPIXSZ", Math.Round(MyCamera.PixelSizeY * MyCamera.BinY, 2), "Pixel height in microns (after binning)");

            hdr.AddValue("XBINNING", MyCamera.BinX, "Binning factor in width");

            hdr.AddValue("YBINNING", MyCamera.BinY, "Binning factor in height");

            hdr.AddValue("XORGSUBF", 0, "Sub frame X position");

            hdr.AddValue("YORGSUBF", 0, "Sub frame Y position");
            // A driver that does not implement ElectronsPerADU throws, and EGAIN is then left out
            // of the header.
            try
            {
                hdr.AddValue("EGAIN", MyCamera.ElectronsPerADU, "Electronic gain in e-/ADU");
            }
            catch (Exception)
            {
                //return 0 by default
            }

            // The software and standard keywords are fixed strings, and SNAPSHOT is written as 1
            // for every file.
            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");

            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");

            hdr.AddValue("FILTER", Get_FILTER_For_Hdr(), "Filter used to take image");

            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");

            // SET-TEMP holds the measured sensor temperature at write time.
            hdr.AddValue("SET-TEMP", (MyCamera.CCDTemperature), "The setpoint of the cooling in C");

            hdr.AddValue("IMAGETYP", (_imageType), "The type of image");

            //OBJCTRA
            hdr.AddValue("OBJCTRA", (MyTelescope == null ? ("not connected") : utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ")), "The Right Ascension of the center of the image");

            // Coordinates are formatted with ':' and the separators then replaced by spaces, so
            // DEC also gets a trailing space where its last ':' suffix was.
            hdr.AddValue("OBJCTDEC", (MyTelescope == null ? ("not connected") : utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ")), "The Declination of the center of the image");

            hdr.AddValue("SITELAT", ("ukn"), "The site Latitude");

            hdr.AddValue("SITELONG", ("ukn"), "The site Longitude");

            // FOCUSPOS is 0 when there is no focuser; when there is one, Position is read whether
            // or not it is connected.
            hdr.AddValue("FOCUSPOS", (MyFocuser == null ? 0 : MyFocuser.Position), "Focuser position in steps, if focuser is connected");
        }

        private void EditHeaderMono8bits(int[,] image, nom.tam.fits.Header hdr)
        {

            //Image format
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            // BITPIX comes from GetBitPerSample, which is 8 on this path. NAXIS1 is the image
            // width (the first index) and NAXIS2 the height, matching the row layout of
            // ConvertImageArrayMono8bits.
            hdr.AddValue("BITPIX", (GetBitPerSample()), "number of bits per data pixel");
            hdr.AddValue("NAXIS", 2, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            hdr.AddValue("BZERO", (0d), "offset data range to that of unsigned short");

            //BSCALE is default scaling factor
            hdr.AddValue("BSCALE", 1, "default scaling factor");

            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            hdr.AddValue("TELESCOP", MyTelescope == null ? ("not connected") : MyTelescope.Name, "The Telescope used");

            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");


            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");

            hdr.AddValue("EXPTIME", (_effectiveDuration), "The total exposure time in seconds");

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
                //return 0 by default
            }

            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");

            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");

            hdr.AddValue("FILTER", Get_FILTER_For_Hdr(), "Filter used to take image");

            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");

            hdr.AddValue("SET-TEMP", (MyCamera.CCDTemperature), "The setpoint of the cooling in C");

            hdr.AddValue("IMAGETYP", (_imageType), "The type of image");

            //OBJCTRA
            hdr.AddValue("OBJCTRA", (MyTelescope == null ? ("not connected") : utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ")), "The Right Ascension of the center of the image");

            //OBJCTDEC
            hdr.AddValue("OBJCTDEC", (MyTelescope == null ? ("not connected") : utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ")), "The Declination of the center of the image");

            hdr.AddValue("SITELAT", ("ukn"), "The site Latitude");

            hdr.AddValue("SITELONG", ("ukn"), "The site Longitude");

            hdr.AddValue("FOCUSPOS", (MyFocuser == null ? 0 : MyFocuser.Position), "Focuser position in steps, if focuser is connected");

        }

        private void EditHeaderRGB8bits(int[,,] image, nom.tam.fits.Header hdr)
        {

            //Image format
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", (GetBitPerSample()), "number of bits per data pixel");
            hdr.AddValue("NAXIS", 3, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            // The Rank of an int[,,] is 3, so NAXIS3 states three colour planes.
            hdr.AddValue("NAXIS3", image.Rank, "length of data axis 3");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            hdr.AddValue("BZERO", (0d), "offset data range to that of unsigned short");

            //BSCALE is default scaling factor
            hdr.AddValue("BSCALE", 1, "default scaling factor");

            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            hdr.AddValue("TELESCOP", MyTelescope == null ? ("not connected") : MyTelescope.Name, "The Telescope used");

            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");


            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");

            hdr.AddValue("EXPTIME", (_effectiveDuration), "The total exposure time in seconds");

            //Be careful when camera is in binning mode !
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
                //return 0 by default
            }

            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");

            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");

            hdr.AddValue("FILTER", Get_FILTER_For_Hdr(), "Filter used to take image");

            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");

            hdr.AddValue("SET-TEMP", (MyCamera.CCDTemperature), "The setpoint of the cooling in C");

            hdr.AddValue("IMAGETYP", (_imageType), "The type of image");

            //OBJCTRA
            hdr.AddValue("OBJCTRA", (MyTelescope == null ? ("not connected") : utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ")), "The Right Ascension of the center of the image");

            //OBJCTDEC
            hdr.AddValue("OBJCTDEC", (MyTelescope == null ? ("not connected") : utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ")), "The Declination of the center of the image");

            hdr.AddValue("SITELAT", ("ukn"), "The site Latitude");

            hdr.AddValue("SITELONG", ("ukn"), "The site Longitude");

            hdr.AddValue("FOCUSPOS", (MyFocuser == null ? 0 : MyFocuser.Position), "Focuser position in steps, if focuser is connected");

        }

        private void EditHeaderRGB16bits(int[,,] image, nom.tam.fits.Header hdr)
        {

            //Image format
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            // 12-bit colour data is written here too, as 16-bit values.
            hdr.AddValue("BITPIX", (16), "number of bits per data pixel");
            // Three axes: width, height and three planes, as laid out by
            // ConvertImageArrayRGB16bits.
            hdr.AddValue("NAXIS", 3, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");
            hdr.AddValue("NAXIS3", 3, "length of data axis 3");
            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            //BZERO is offset data range to that of unsigned int 16 bits=32768          
            hdr.AddValue("BZERO", 32768d, "offset data range to that of unsigned short");

            //BSCALE is default scaling factor
            hdr.AddValue("BSCALE", 1, "default scaling factor");

            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            hdr.AddValue("TELESCOP", MyTelescope == null ? ("not connected") : MyTelescope.Name, "The Telescope used");

            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");


            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");

            hdr.AddValue("EXPTIME", (_effectiveDuration), "The total exposure time in seconds");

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

                //nothing , return 0 by default
            }

            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");

            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");

            hdr.AddValue("FILTER", Get_FILTER_For_Hdr(), "Filter used to take image");

            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");

            hdr.AddValue("SET-TEMP", (MyCamera.CCDTemperature), "The setpoint of the cooling in C");

            hdr.AddValue("IMAGETYP", (_imageType), "The type of image");

            //OBJCTRA
            hdr.AddValue("OBJCTRA", (MyTelescope == null ? ("not connected") : utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ")), "The Right Ascension of the center of the image");

            //OBJCTDEC
            hdr.AddValue("OBJCTDEC", (MyTelescope == null ? ("not connected") : utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ")), "The Declination of the center of the image");

            hdr.AddValue("SITELAT", ("ukn"), "The site Latitude");

            hdr.AddValue("SITELONG", ("ukn"), "The site Longitude");

            hdr.AddValue("FOCUSPOS", (MyFocuser == null ? 0 : MyFocuser.Position), "Focuser position in steps, if focuser is connected");

        }

        private void EditHeaderRGGB16bits(int[,] image, nom.tam.fits.Header hdr)
        {

            //Image format
            hdr.AddValue("SIMPLE", "T", "file does conform to FITS standard");
            hdr.AddValue("BITPIX", (16), "number of bits per data pixel");
            hdr.AddValue("NAXIS", 2, "number of data axes");
            hdr.AddValue("NAXIS1", image.GetLength(0), "length of data axis 1");
            hdr.AddValue("NAXIS2", image.GetLength(1), "length of data axis 2");

            hdr.AddValue("EXTEND", "T", "FITS dataset may contain extensions");

            // SensorType.ToString() is "RGGB" on this path, because only the RGGB branch calls
            // this writer.
            hdr.AddValue("BAYERPAT", MyCamera.SensorType.ToString(), "Sensor Bayer pattern");

            //BZERO is offset data range to that of unsigned int 16 bits=32768          
            hdr.AddValue("BZERO", 32768d, "offset data range to that of unsigned short");

            //BSCALE is default scaling factor
            hdr.AddValue("BSCALE", 1, "default scaling factor");

            hdr.AddValue("OBJECT", (string.IsNullOrWhiteSpace(_objectName)) ? "ukn" : _objectName, "observed object");

            hdr.AddValue("TELESCOP", MyTelescope == null ? ("not connected") : MyTelescope.Name, "The Telescope used");

            hdr.AddValue("INSTRUME", MyCamera.Name, "The model Camera used");


            hdr.AddValue("DATE-OBS", _startCaptureDateForFITHdr, "The UTC date and time at the start of the expo");

            hdr.AddValue("EXPTIME", (_effectiveDuration), "The total exposure time in seconds");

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

                //none, return 0 by default

            }

            hdr.AddValue("SWCREATE", "AstroMira  v2.0", "Imaging software ");

            hdr.AddValue("SBSTDVER", "SBFITSEXT Version 1.0", "Standard version");

            hdr.AddValue("FILTER", Get_FILTER_For_Hdr(), "Filter used to take image");

            hdr.AddValue("SNAPSHOT", 1, "Number of images combined");

            hdr.AddValue("SET-TEMP", (MyCamera.CCDTemperature), "The setpoint of the cooling in C");

            hdr.AddValue("IMAGETYP", (_imageType), "The type of image");

            //OBJCTRA
            hdr.AddValue("OBJCTRA", (MyTelescope == null ? ("not connected") : utilitaireASCOM.HoursToHMS(MyTelescope.RightAscension).Replace(":", " ")), "The Right Ascension of the center of the image");

            //OBJCTDEC
            hdr.AddValue("OBJCTDEC", (MyTelescope == null ? ("not connected") : utilitaireASCOM.DegreesToDMS(MyTelescope.Declination, ":", ":", ":").Replace(":", " ")), "The Declination of the center of the image");

            hdr.AddValue("SITELAT", ("ukn"), "The site Latitude");

            hdr.AddValue("SITELONG", ("ukn"), "The site Longitude");

            hdr.AddValue("FOCUSPOS", (MyFocuser == null ? 0 : MyFocuser.Position), "Focuser position in steps, if focuser is connected");

        }



        private object ConvertImageArrayMono8bits(int[,] image)
        {
            // Transposes [x, y] into rows, destinationArray[y][x], because the first FITS axis is
            // the one that varies fastest. The byte cast keeps only the low 8 bits, so 256 is
            // stored as 0.
            int sizeX = image.GetLength(0);
            int sizeY = image.GetLength(1);
            byte[][] destinationArray = new byte[sizeY][];
            for (int i = 0; i < sizeY; i++)
            {
                destinationArray[i] = new byte[sizeX];
                for (int j = 0; j < sizeX; j++)
                {
                    destinationArray[i][j] = (byte)image[j, i];

                }
            }
            return destinationArray;
        }

        private object ConvertImageArrayMono16bits(int[,] image)
        {
            int sizeX = image.GetLength(0);
            int sizeY = image.GetLength(1);
            // Same transposition, into shorts with the 32768 offset that BZERO undoes: raw 0 is
            // stored as -32768, raw 40000 as 7232 and raw 65535 as 32767.
            short[][] destinationArray = new short[sizeY][];
            for (int i = 0; i < sizeY; i++)
            {
                destinationArray[i] = new short[sizeX];
                for (int j = 0; j < sizeX; j++)
                {
                    destinationArray[i][j] = (short)(image[j, i] - 32768);
                }
            }
            return destinationArray;
        }

        private object ConvertImageArrayRGB16bits(int[,,] image)
        {
            int sizeX = image.GetLength(0);
            int sizeY = image.GetLength(1);

            // Builds planes [channel][row][column] from [x, y, channel], each value offset by
            // 32768 like the mono converter.
            short[][][] destinationArray = new short[3][][];
            for (int k = 0; k < 3; k++)
            {
                destinationArray[k] = new short[sizeY][];
                for (int i = 0; i < sizeY; i++)
                {
                    destinationArray[k][i] = new short[sizeX];
                    for (int j = 0; j < sizeX; j++)
                    {
                        destinationArray[k][i][j] = (short)(image[j, i, k] - 32768);
                    }
                }
            }
            return destinationArray;
        }

        private object ConvertImageArrayRGB12bits(int[,,] image)
        {
            // 12-bit colour is laid out channel, row, column and offset by 32768 like the 16-bit
            // path, which matches BZERO in EditHeaderRGB16bits.
            return ConvertImageArrayRGB16bits(image);
        }

        /// <summary>
        /// Same plane layout as the 16-bit version, with values cast to bytes and no offset.
        /// </summary>
        private object ConvertImageArrayRGB8bits(int[,,] image)
        {
            int sizeX = image.GetLength(0);
            int sizeY = image.GetLength(1);

            byte[][][] destinationArray = new byte[3][][];
            for (int k = 0; k < 3; k++)
            {
                destinationArray[k] = new byte[sizeY][];
                for (int i = 0; i < sizeY; i++)
                {
                    destinationArray[k][i] = new byte[sizeX];
                    for (int j = 0; j < sizeX; j++)
                    {
                        destinationArray[k][i][j] = (byte)image[j, i, k];
                    }
                }
            }
            return destinationArray;
        }


        //------------- BMP------------
        //Display mono from 16 bit data
        private void Create_Bitmap_Mono_From16bits(int[,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            // Draws a grey PNG from 16-bit data. Each value v is scaled as 255 * v / 65535 and
            // rounded, so 32768 gives 128 and 65535 gives 255. Pixels are set through LockBitmap
            // between LockBits and UnlockBits, and UnlockBits comes before Save.
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte grey = (byte)System.Math.Round(255 * image[x, y] / 65535.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(grey, grey, grey));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                // After any failure no PNG is written, and DisplayImageInPictureBox later falls
                // back to the default image.
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        private void Create_Bitmap_Mono_From14bits(int[,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            // Same as the 16-bit version with 16383 as full scale, so 8192 gives 128. Values above
            // 16383 are not clamped before the byte cast.
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte grey = (byte)System.Math.Round(255 * image[x, y] / 16383.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(grey, grey, grey));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        private void Create_Bitmap_Mono_From12bits(int[,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            // Full scale is 4095: 2048 gives 255 * 2048 / 4095 = 127.53, which rounds to 128.
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte grey = (byte)System.Math.Round(255 * image[x, y] / 4095.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(grey, grey, grey));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        //Display mono from 8 bit data
        private void Create_Bitmap_Mono_From8bits(int[,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            // 8-bit values go straight into the grey level without scaling.
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte grey = (byte)image[x, y];

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(grey, grey, grey));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }


        //Diplay RGB from 16 bit data
        private void Create_Bitmap_RGB16bits(int[,,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte red = (byte)System.Math.Round((255.0 * image[x, y, 0]) / 65535.0, 0);
                        byte green = (byte)System.Math.Round((255.0 * image[x, y, 1]) / 65535.0, 0);
                        byte blue = (byte)System.Math.Round((255.0 * image[x, y, 2]) / 65535.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(red, green, blue));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        private void Create_Bitmap_RGB14bits(int[,,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte red = (byte)System.Math.Round((255.0 * image[x, y, 0]) / 16383.0, 0);
                        byte green = (byte)System.Math.Round((255.0 * image[x, y, 1]) / 16383.0, 0);
                        byte blue = (byte)System.Math.Round((255.0 * image[x, y, 2]) / 16383.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(red, green, blue));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        private void Create_Bitmap_RGB12bits(int[,,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte red = (byte)System.Math.Round((255.0 * image[x, y, 0]) / 4095.0, 0);
                        byte green = (byte)System.Math.Round((255.0 * image[x, y, 1]) / 4095.0, 0);
                        byte blue = (byte)System.Math.Round((255.0 * image[x, y, 2]) / 4095.0, 0);

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(red, green, blue));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }

        //Diplay RGB from 8 bit data
        private void Create_Bitmap_RGB8bits(int[,,] image)
        {
            // Try a bitmap
            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            try
            {
                lockBitmap.LockBits();

                // You can Access ScanX
                for (int x = 0; x < image.GetLength(0); x++)
                {
                    // You can Access ScanY
                    for (int y = 0; y < image.GetLength(1); y++)
                    {
                        // You can Access ScanX,ScanY primitives
                        byte red = (byte)image[x, y, 0];
                        byte green = (byte)image[x, y, 1];
                        byte blue = (byte)image[x, y, 2];

                        //set pixel has to be at the end for images to be displayed correctly
                        lockBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(red, green, blue));

                    }
                }
                lockBitmap.UnlockBits();


                myBitmap.Save(@_imageFileNameBMP, ImageFormat.Png);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                lockBitmap = null;
                // mandatory if you are planned to delete the Form or PictureBox
                myBitmap.Dispose();

            }
        }





        //------------TIFF--------------------------
        private void CreateTiffImage()
        {
            int width = _imageRGB.GetLength(0);
            int height = _imageRGB.GetLength(1);

            if (File.Exists(_imageFileNameTIFF))
            {
                return;
            }

            using (global::BitMiracle.LibTiff.Classic.Tiff image = global::BitMiracle.LibTiff.Classic.Tiff.Open(_imageFileNameTIFF, "w"))
            {
                // Set the dimensions
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, width);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, height);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 3);

                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 8);

                // Some other essential fields to set
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, global::BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, height);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, 88.0);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, 88.0);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT, global::BitMiracle.LibTiff.Classic.ResUnit.CENTIMETER);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, global::BitMiracle.LibTiff.Classic.PlanarConfig.SEPARATE);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, global::BitMiracle.LibTiff.Classic.Photometric.RGB);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, global::BitMiracle.LibTiff.Classic.Compression.NONE);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.FILLORDER, global::BitMiracle.LibTiff.Classic.FillOrder.MSB2LSB);

                // Each value is scaled to 0..255 by the camera's bit depth, as the previews are.
                double maxValue = Math.Pow(2, GetBitPerSample()) - 1;
                for (short channel = 0; channel < 3; channel++)
                {
                    for (int i = 0; i < height; i++)
                    {
                        byte[] buf = new byte[width];
                        for (int j = 0; j < width; j++)
                        {
                            buf[j] = (byte)Math.Round(255.0 * _imageRGB[j, i, channel] / maxValue, 0);
                        }

                        image.WriteScanline(buf, i, channel);

                    }

                }


                // The new image will have "stuff" if you don't do this, but all the
                // same fields as set above (width, height, bitspersample, etc.)
                image.WriteDirectory();
            }

        }


        //Create a gray Tif image 8bits
        private void CreateTiffImageMono()
        {
            int width = _imageMono.GetLength(0);
            int height = _imageMono.GetLength(1);

            if (File.Exists(_imageFileNameTIFF))
            {
                return;
            }

            using (global::BitMiracle.LibTiff.Classic.Tiff image = global::BitMiracle.LibTiff.Classic.Tiff.Open(_imageFileNameTIFF, "w"))
            {


                // Set the dimensions
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, width);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, height);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 1);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 8);

                // Some other essential fields to set
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, global::BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, height);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, 88.0);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, 88.0);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT, global::BitMiracle.LibTiff.Classic.ResUnit.CENTIMETER);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, global::BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, global::BitMiracle.LibTiff.Classic.Photometric.MINISBLACK);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, global::BitMiracle.LibTiff.Classic.Compression.NONE);
                image.SetField(global::BitMiracle.LibTiff.Classic.TiffTag.FILLORDER, global::BitMiracle.LibTiff.Classic.FillOrder.MSB2LSB);


                // Like the colour TIFF, values are scaled to 8 bits by the camera's bit depth.
                double maxValue = Math.Pow(2, GetBitPerSample()) - 1;
                for (int yy = 0; yy < height; yy++)
                {
                    byte[] buf = new byte[width];
                    for (int xx = 0; xx < width; xx++)
                    {
                        buf[xx] = (byte)Math.Round(255.0 * _imageMono[xx, yy] / maxValue, 0);
                    }
                    try
                    {
                        image.WriteScanline(buf, yy);
                    }
                    catch (Exception)
                    {
                        throw;

                    }

                }


                // The new image will have "stuff" if you don't do this, but all the
                // same fields as set above (width, height, bitspersample, etc.)
                image.WriteDirectory();
            }

        }


        //-------------Create Image fakes -----------------
        //Create Fake RGGB mono 16 bits image
        private int[,] CreateIntImageMono16bits()
        {
            int[,] destinationArray = new int[3379, 2703];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {
                    if (i < 1000 && j < 1000)
                    {
                        destinationArray[i, j] = 0;
                    }
                    else
                    {
                        if (i > 2000 && i < 3000)
                        {
                            destinationArray[i, j] = 0;
                        }
                        else
                        {
                            destinationArray[i, j] = 65500;
                        }
                    }

                }
            }
            return destinationArray;
        }

        //Create Fake RGGB mono 12 bits image
        private int[,] CreateIntImageMono12bits()
        {
            int[,] destinationArray = new int[3379, 2703];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {
                    if (i < 1000)
                    {
                        destinationArray[i, j] = 2000;
                    }
                    else
                    {
                        if (i > 1500 && i < 2000)
                        {
                            destinationArray[i, j] = 1000;
                        }
                        else
                        {
                            if (i > 2500 && i < 3000)
                            {
                                destinationArray[i, j] = 4095;
                            }
                            else
                            {
                                destinationArray[i, j] = 1;
                            }

                        }
                    }

                }
            }

            return destinationArray;
        }

        //Create Fake RGGB mono 8 bits image
        private int[,] CreateIntImageMono8bits()
        {
            int[,] destinationArray = new int[3379, 2703];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {
                    if (i < 1000)
                    {
                        destinationArray[i, j] = 255;
                    }
                    else
                    {
                        if (i > 1500 && i < 2000)
                        {
                            destinationArray[i, j] = 255;
                        }
                        else
                        {
                            if (i > 2500 && i < 3000)
                            {
                                destinationArray[i, j] = 255;
                            }
                            else
                            {
                                destinationArray[i, j] = 1;
                            }

                        }
                    }

                }
            }
            return destinationArray;
        }

        //Create Fake RGB  16 bits image
        private int[,,] CreateIntImageRGB16bits()
        {

            int[,,] destinationArray = new int[3379, 2703, 3];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {

                    for (int k = 0; k < 3; k++)
                    {
                        if (k == 0)
                        {
                            if (i < 1000)
                            {
                                destinationArray[i, j, k] = 30000;
                            }
                            else
                            {
                                if (i > 1500 && i < 2000)
                                {
                                    destinationArray[i, j, k] = 65535;
                                }
                                else
                                {
                                    if (i > 2500 && i < 3000)
                                    {
                                        destinationArray[i, j, k] = 456;
                                    }
                                    else
                                    {
                                        destinationArray[i, j, k] = 1;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (k == 1)
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 2000;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 20000;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 44000;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 1;
                                        }

                                    }
                                }
                            }
                            else
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 1;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 5343;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 3367;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 1;
                                        }

                                    }
                                }
                            }
                        }
                    }

                }
            }
            return destinationArray;
        }

        //Create Fake RGB 12bits image
        private int[,,] CreateIntImageRGB12bits()
        {

            int[,,] destinationArray = new int[3379, 2703, 3];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {

                    for (int k = 0; k < 3; k++)
                    {
                        if (k == 0)
                        {
                            if (i < 1000)
                            {
                                destinationArray[i, j, k] = 3000;
                            }
                            else
                            {
                                if (i > 1500 && i < 2000)
                                {
                                    destinationArray[i, j, k] = 4095;
                                }
                                else
                                {
                                    if (i > 2500 && i < 3000)
                                    {
                                        destinationArray[i, j, k] = 456;
                                    }
                                    else
                                    {
                                        destinationArray[i, j, k] = 1;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (k == 1)
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 2000;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 600;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 2500;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 1;
                                        }

                                    }
                                }
                            }
                            else
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 1;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 4000;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 3367;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 1;
                                        }

                                    }
                                }
                            }
                        }
                    }

                }
            }
            return destinationArray;
        }

        //Create Fake RGB 8bits image
        private int[,,] CreateIntImageRGB8bits()
        {

            int[,,] destinationArray = new int[3379, 2703, 3];
            for (int i = 0; i < 3379; i++)
            {
                for (int j = 0; j < 2703; j++)
                {

                    for (int k = 0; k < 3; k++)
                    {
                        if (k == 0)
                        {
                            if (i < 1000 && j < 1000)
                            {
                                destinationArray[i, j, 0] = 255;
                            }
                            else
                            {
                                if (i > 1500 && i < 2000)
                                {
                                    destinationArray[i, j, k] = 56;
                                }
                                else
                                {
                                    if (i > 2500 && i < 3000)
                                    {
                                        destinationArray[i, j, k] = 123;
                                    }
                                    else
                                    {
                                        destinationArray[i, j, k] = 1;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (k == 1)
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 53;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 67;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 156;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 1;
                                        }

                                    }
                                }
                            }
                            else
                            {
                                if (i < 1000)
                                {
                                    destinationArray[i, j, k] = 1;
                                }
                                else
                                {
                                    if (i > 1500 && i < 2000)
                                    {
                                        destinationArray[i, j, k] = 156;
                                    }
                                    else
                                    {
                                        if (i > 2500 && i < 3000)
                                        {
                                            destinationArray[i, j, k] = 156;
                                        }
                                        else
                                        {
                                            destinationArray[i, j, k] = 14;
                                        }

                                    }
                                }
                            }
                        }
                    }

                }
            }
            return destinationArray;
        }

        // RGGB 16 bits image by real fits test


        private int[,] CreateIntImageMono16bitsFromRealFits()
        {
            Fits fitsFile = new Fits("C:\\MIRA\\Images\\Astrometry\\MIRA.FITS");

            Array[] array = (Array[])fitsFile.GetHDU(0).Kernel;

            int[,] destinationArray = new int[array[0].Length, array.Length];

            for (int i = 0; i < array[0].Length; i++)
            {
                for (int j = 0; j < array.Length; j++)
                {
                    destinationArray[i, j] = (short)(array[j].GetValue(i)) + 32768;
                }
            }
            return destinationArray;


        }

        private int[,,] CreateIntImageRGB16bitsFromRealFits()
        {

            Fits fitsFile = new Fits("C:\\MIRA\\Images\\Astrometry\\COLOR.fit");

            Array[] array = (Array[])fitsFile.GetHDU(0).Kernel;



            int[,,] destinationArray = new int[((Array[])array[0])[0].Length, array[0].Length, 3];
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < array[0].Length; i++)
                {
                    for (int j = 0; j < ((Array[])array[0])[0].Length; j++)
                    {
                        destinationArray[j, i, k] = (short)(((short[])((Array[])array[k])[i])[j]) + 32768;
                    }
                }
            }
            return destinationArray;
        }

        //-------------------------------Cursor position on image displayed ------------------------------------

        private void interfaceImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point relativePoint = e.GetPosition(interfaceImage);

            double coeff = 1.0 * _displayedBitmap.Width / interfaceImage.ActualWidth;
            double coeff2 = 1.0 * _displayedBitmap.Height / interfaceImage.ActualHeight;

            double actualx = coeff * relativePoint.X;
            double actualy = coeff2 * relativePoint.Y;
            int x = Int32.Parse(Math.Ceiling(actualx).ToString());
            int y = Int32.Parse(Math.Ceiling(actualy).ToString());

            labelCoordinates.Content = "X=" + x.ToString() + " Y=" + y.ToString();
        }

        private void interfaceImage_MouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point relativePoint = e.GetPosition(interfaceImage);

            double coeff = 1.0 * _displayedBitmap.Width / interfaceImage.ActualWidth;
            double coeff2 = 1.0 * _displayedBitmap.Height / interfaceImage.ActualHeight;

            double actualx = coeff * relativePoint.X;
            double actualy = coeff2 * relativePoint.Y;
            int x = Int32.Parse(Math.Ceiling(actualx).ToString());
            int y = Int32.Parse(Math.Ceiling(actualy).ToString());

            labelCoordinates.Content = "X=" + x.ToString() + " Y=" + y.ToString();

            EditTarget(x, y);
        }

        private void EditTarget(int pictureX, int pictureY)
        {

            if (_astrometryInterface != null)
            {
                _astrometryInterface._pointOnImage = new AstrometryInterface.PointOfInterest(pictureX, pictureY);
                _astrometryInterface.UpdatePointOfInterest();


            }

            if(_autoFocusInterface!=null)
            {
                _autoFocusInterface.UpdateRefStarCoordinates(pictureX, pictureY);
                _autoFocusInterface.UpdatePictureBoxRefStar(_displayedBitmap);
            }

           
        }


       

        //---------------------------------------Cross hair--------------------------------------------------


        private void interfaceImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Get position in relative to form
            Point relativePoint = e.GetPosition(interfaceImage);

            double coeff = 1.0 * _displayedBitmap.Width / interfaceImage.ActualWidth;
            double coeff2 = 1.0 * _displayedBitmap.Height / interfaceImage.ActualHeight;

            double actualx = coeff * relativePoint.X;
            double actualy = coeff2 * relativePoint.Y;
            int x = Int32.Parse(Math.Ceiling(actualx).ToString());
            int y = Int32.Parse(Math.Ceiling(actualy).ToString());

            EditTarget(x, y);
            DisplayCursor(e);
        }

        private void CheckBoxCrossHair_Unchecked(object sender, RoutedEventArgs e)
        {
            DisplayCrossHair();
        }

        private void DisplayCursor(MouseButtonEventArgs e)
        {
            //Clear previous ellipse on canvas
            imageCanvas.Children.Clear();


            Ellipse ellipse = new Ellipse();
            ellipse.Stroke = System.Windows.Media.Brushes.Red;
            ellipse.Width = 20;
            ellipse.Height = 20;
            ellipse.StrokeThickness = 1;
            imageCanvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, e.GetPosition(imageCanvas).X - ellipse.Width / 2);
            Canvas.SetTop(ellipse, e.GetPosition(imageCanvas).Y - ellipse.Width / 2);



            //Draw line N-S
            Line line1 = new Line();
            line1.Stroke = System.Windows.Media.Brushes.Red;
            line1.StrokeThickness = 1;
            line1.X1 = e.GetPosition(imageCanvas).X;
            line1.Y1 = e.GetPosition(imageCanvas).Y - 15;
            line1.X2 = e.GetPosition(imageCanvas).X;
            line1.Y2 = e.GetPosition(imageCanvas).Y + 15;
            imageCanvas.Children.Add(line1);
            //Draw line E-W
            Line line2 = new Line();
            line2.Stroke = System.Windows.Media.Brushes.Red;
            line2.StrokeThickness = 1;
            line2.X1 = e.GetPosition(imageCanvas).X - 15;
            line2.Y1 = e.GetPosition(imageCanvas).Y;
            line2.X2 = e.GetPosition(imageCanvas).X + 15;
            line2.Y2 = e.GetPosition(imageCanvas).Y;
            imageCanvas.Children.Add(line2);


        }

        private void CheckBoxCrossHair_Checked(object sender, RoutedEventArgs e)
        {
            DisplayCrossHair();
        }

        private void DisplayCrossHair()
        {
            //Clear first
            imageCanvas2.Children.Clear();

            //Draw cross line
            if (checkBoxCrossHair.IsChecked.Value)
            {
                //Draw line W-E
                Line line1 = new Line();
                line1.Stroke = System.Windows.Media.Brushes.Red;
                line1.StrokeThickness = 1;
                line1.X1 = imageCanvas.ActualWidth / 2 + interfaceImage.ActualWidth / 2;
                line1.Y1 = imageCanvas.ActualHeight / 2;
                line1.X2 = imageCanvas.ActualWidth / 2 - interfaceImage.ActualWidth / 2;
                line1.Y2 = imageCanvas.ActualHeight / 2;
                imageCanvas2.Children.Add(line1);
                //Draw line N-S
                Line line2 = new Line();
                line2.Stroke = System.Windows.Media.Brushes.Red;
                line2.StrokeThickness = 1;
                line2.X1 = imageCanvas.ActualWidth / 2;
                line2.Y1 = imageCanvas.ActualHeight / 2 + interfaceImage.ActualHeight / 2;
                line2.X2 = imageCanvas.ActualWidth / 2;
                line2.Y2 = imageCanvas.ActualHeight / 2 - interfaceImage.ActualHeight / 2;
                imageCanvas2.Children.Add(line2);

            }
            else
            {
                imageCanvas2.Children.Clear();
                return;
            }
        }


        //------------------------------------Manual focus control------------------------------------------------------

        private void buttonFocuserChoice_Click(object sender, RoutedEventArgs e)
        {
            //Focuser already connected, reset selected device
            if (MyFocuser != null)
            {
                MyFocuser = null;
            }

            //Choose new focuser

            focuserName = Focuser.Choose(_lastFocuserUsed);
            if ("".Equals(focuserName))
            {
                return;
            }

            //instanciate focuser object
            MyFocuser = new Focuser(focuserName);
            ascomObjects.Add(MyFocuser);

            //Save actual browsed focuser for future use
            _lastFocuserUsed = focuserName;

            //save new browsed focuser inti section
            ConfigurationManager.RefreshSection("appSettings");
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configFile.AppSettings.Settings["LAST_FOCUSER_USED"].Value = _lastFocuserUsed;
            configFile.AppSettings.SectionInformation.ForceSave = true;
            configFile.Save(ConfigurationSaveMode.Modified);

            _isFocuserConnected = false;

        }

        private void buttonConnectFocuser_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }

            //Test 3 times to connect...some times takes 3 time !
            for (int i = 0; i < 6; i += 2)
            {
                try
                {
                    if (!MyFocuser.Connected)
                    {
                        Thread.Sleep(1000);
                        MyFocuser.Connected = true;
                        buttonConnectFocuser.Background = System.Windows.Media.Brushes.Lime;
                        buttonFocuserChoice.IsEnabled = false;

                        //Fill textbox with focus position
                        textBoxFocuserPosition.Text = MyFocuser.Position.ToString();

                        _isFocuserConnected = true;

                        break;
                    }
                    else
                    {
                        MyFocuser.Connected = false;
                        buttonConnectFocuser.Background = System.Windows.Media.Brushes.DarkOrange;
                        buttonFocuserChoice.IsEnabled = true;
                        _isFocuserConnected = false;
                    }

                }
                catch (Exception)
                {

                    continue;
                }

                break;

            }

           
        }

        private void buttonFocuserFastIn_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            _newStepPosition = (MyFocuser.Position - (100 * Int32.Parse(textBoxFocuserStep.Text)));

            if (_newStepPosition < 0)
            {
                _newStepPosition = 0;
            }

            MyFocuser.Move(_newStepPosition);
        }

        private void buttonFocuserSlowIn_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            _newStepPosition = (MyFocuser.Position - (Int32.Parse(textBoxFocuserStep.Text)));

            if (_newStepPosition < 0)
            {
                _newStepPosition = 0;
            }

            MyFocuser.Move(_newStepPosition);
        }

        private void buttonFocuserSlowOut_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            _newStepPosition = (MyFocuser.Position + (Int32.Parse(textBoxFocuserStep.Text)));

            if (_newStepPosition > MyFocuser.MaxStep)
            {
                _newStepPosition = MyFocuser.MaxStep;
            }

            MyFocuser.Move(_newStepPosition);
        }

        private void buttonFocuserFastOut_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            _newStepPosition = (MyFocuser.Position + (100 * Int32.Parse(textBoxFocuserStep.Text)));

            if (_newStepPosition > MyFocuser.MaxStep)
            {
                _newStepPosition = MyFocuser.MaxStep;
            }

            MyFocuser.Move(_newStepPosition);
        }

        private void buttonFocuserGoTo_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            _newStepPosition = Int32.Parse(textBoxFocuserPosition.Text);

            MyFocuser.Move(_newStepPosition);
        }

        private void buttonFocuserStop_Click(object sender, RoutedEventArgs e)
        {
            if (MyFocuser == null) { return; }
            if (!MyFocuser.Connected) { return; }

            MyFocuser.Halt();
            textBoxFocuserPosition.Text = MyFocuser.Position.ToString();

        }




        //----------------------------------------Controls for FilterWheel-----------------------------------
        private void buttonFilterChoice_Click(object sender, RoutedEventArgs e)
        {
            filterWheelName = FilterWheel.Choose(_lastFilterWheelUsed);
            if ("".Equals(filterWheelName))
            {
                return;
            }

            //instanciate filter wheel object
            MyFilterWheel = new FilterWheel(filterWheelName);
            ascomObjects.Add(MyFilterWheel);

            //Save actual browsed filter wheel for future use
            _lastFilterWheelUsed = filterWheelName;

            //save new browsed filter wheel inti section
            ConfigurationManager.RefreshSection("appSettings");
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configFile.AppSettings.Settings["LAST_FILTER_WHEEL_USED"].Value = _lastFilterWheelUsed;
            configFile.AppSettings.SectionInformation.ForceSave = true;
            configFile.Save(ConfigurationSaveMode.Modified);

        }
        private void ButtonConnectFilter_Click(object sender, RoutedEventArgs e)
        {
            if (MyFilterWheel == null) { return; }
            if (!MyFilterWheel.Connected)
            {
                try
                {
                    MyFilterWheel.Connected = true;
                    string test = MyFilterWheel.Names[0];
                }
                catch (Exception)
                {
                    MessageBox.Show("No FilterWheel detected");
                    return;

                }
                ButtonConnectFilter.Background = System.Windows.Media.Brushes.Lime;
                buttonFilterChoice.IsEnabled = false;
                textBoxFilter.Text = MyFilterWheel.Position.ToString();
                labelFilterWheelStatus.Content = MyFilterWheel.Names[MyFilterWheel.Position];

            }
            else
            {
                MyFilterWheel.Connected = false;
                labelFilterWheelStatus.Content = "";
                ButtonConnectFilter.Background = System.Windows.Media.Brushes.DarkOrange;
                buttonFilterChoice.IsEnabled = true;
            }
        }

        private void buttonFilterPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (MyFilterWheel == null) { return; }
            if (!MyFilterWheel.Connected) { return; }

            MoveFilter(-1);
            textBoxFilter.Text = MyFilterWheel.Position.ToString();
            labelFilterWheelStatus.Content = MyFilterWheel.Names[MyFilterWheel.Position];
        }

        private void buttonFilterNext_Click(object sender, RoutedEventArgs e)
        {
            if (MyFilterWheel == null) { return; }
            if (!MyFilterWheel.Connected) { return; }

            MoveFilter(1);
            textBoxFilter.Text = MyFilterWheel.Position.ToString();
            labelFilterWheelStatus.Content = MyFilterWheel.Names[MyFilterWheel.Position];
        }

        private void MoveFilter(int i)
        {

            short actualPosition = MyFilterWheel.Position;



            string[] filterList = MyFilterWheel.Names;

            int newPosition;

            if (actualPosition + i > (filterList.Length - 1))
            { newPosition = 0; }
            else if (actualPosition + i < 0)
            { newPosition = filterList.Length - 1; }
            else
            { newPosition = actualPosition + i; }

            MyFilterWheel.Position = (short)newPosition;
            while (MyFilterWheel.Position == -1)
            {
                labelFilterWheelStatus.Content = "Moving....";
            }
        }


        //----------------------------------------------------------------------------
        //               SEETINGS
        //----------------------------------------------------------------------------

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            _settingsInterface = new Settings();
            _settingsInterface.Show();
        }
        private void extSoftMenuPHD2_Click(object sender, RoutedEventArgs e)
        {
            //Check if PHD2 path is Ok
            var extSoft = ConfigurationManager.AppSettings.Get("PHD2").ToString();
            if (!File.Exists(extSoft))
            {
                MessageBox.Show("Unavilable exe, please edit settings");
                return;
            }

            System.Diagnostics.Process.Start(extSoft);
        }

        private void extSoftMenuItem1_Click(object sender, RoutedEventArgs e)
        {
            //Check if EXTSOFT1 is Ok
            var extSoft = ConfigurationManager.AppSettings.Get("EXTSOFT1PATH").ToString();
            if (!File.Exists(extSoft))
            {
                MessageBox.Show("Unavilable exe, please edit settings");
                return;
            }

            System.Diagnostics.Process.Start(extSoft);
        }

        private void extSoftMenuItem2_Click(object sender, RoutedEventArgs e)
        {
            //Check if EXTSOFT2 is Ok
            var extSoft = ConfigurationManager.AppSettings.Get("EXTSOFT2PATH").ToString();
            if (!File.Exists(extSoft))
            {
                MessageBox.Show("Unavilable exe, please edit settings");
                return;
            }

            System.Diagnostics.Process.Start(extSoft);
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            _applicationInfos = new ApplicationInfos();
            _applicationInfos.Show();
        }


        //-------------------------------------------------------------------------------------
        //                                      EXIT APPLICATION
        //------------------------------------------------------------------------------------

        private void Exit_Click(object sender, RoutedEventArgs e)
        {

            dispatcherTimer.Stop();

            //clean ascom object before quit

            foreach (var device in ascomObjects)
            {
                if (device.Connected)
                {
                    device.Connected = false;
                }
                device.Dispose();

            }



            //Disconnect from PHD2 if needed

            if (_guider != null)
            {
                //Close/deconnect from PHD2
                _guider.Close();
                _guider.Dispose();
                _guider = null;


            }

            if (_applicationInfos != null)
                killApplicationInfosInterface();

            //Close all opened windows 
            if (_astrometryInterface != null)
            {
                killAstrometryInterface();

            }

            if (_autoFocusInterface != null)
            {
                killAutoFocusInterface();

            }

            if (_coolingInterface != null)
            {
                killCoolingInterface();

            }

            if (_warmingInterface != null)
            {
                killWarmingInterface();

            }

            // Kill process if still exist

            System.Diagnostics.Process[] privateProcesses = System.Diagnostics.Process.GetProcessesByName("AstroMira_2.0");
            if (privateProcesses.Length > 0)
            {
                foreach (System.Diagnostics.Process process in privateProcesses)
                {
                    process.Kill();
                }
            }

            //EXIT

            Close();

        }


        //----------------------------------------------Method for display image modification----------------------------------------

        private void buttonStrech_Click(object sender, RoutedEventArgs e)
        {

            string imageStrechedDipslayed_FileName = _imageFileNameBMP.Replace(".png", "_streched.png");
            try
            {
                if (File.Exists(imageStrechedDipslayed_FileName))
                {
                    interfaceImage.Source = new BitmapImage(new Uri(imageStrechedDipslayed_FileName, UriKind.Absolute));
                }
                else
                {
                    StrechImage(imageStrechedDipslayed_FileName);
                    interfaceImage.Source = new BitmapImage(new Uri(imageStrechedDipslayed_FileName, UriKind.Absolute));
                }

            }
            catch
            {
                MessageBox.Show("Oups image manipulation crashed");
            }

        }

        private void StrechImage(string filePath)
        {
            var fipImg = new FreeImageAPI.FIBITMAP();

            try
            {
                //Load file 
                fipImg = FreeImageAPI.FreeImage.Load(FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG, _imageFileNameBMP, FreeImageAPI.FREE_IMAGE_LOAD_FLAGS.DEFAULT);

                if (fipImg.IsNull)
                {
                    throw (new Exception()); // Some strange generic exception, that should not happen
                }

                Byte[] brightnessLookupTable = new Byte[256]; // Byte array of length 256 

                FreeImageAPI.FreeImage.GetAdjustColorsLookupTable(brightnessLookupTable, 1d, 1d, 1d, false);

                // Now do the actual mapping
                for (int i = 0; i < 256; i++)
                {
                    if (brightnessLookupTable[i] == 0)
                    {
                        brightnessLookupTable[i] = 1;
                    }

                    int valueW = (int)Math.Round(brightnessLookupTable[i] * (32 - 0.5 * i * i / 255 + i / 255), 0);
                    if (valueW >= 255)
                    {
                        valueW = 255;
                    }
                    if (valueW <= 0)
                    {
                        valueW = brightnessLookupTable[i];
                    }

                    brightnessLookupTable[i] = (byte)valueW;

                }

                // Now do the adjustment
                if (!FreeImageAPI.FreeImage.AdjustCurve(fipImg, brightnessLookupTable, FreeImageAPI.FREE_IMAGE_COLOR_CHANNEL.FICC_RGB))
                {
                    // Something went wrong here...
                    throw (new Exception()); // Some strange generic exception, that should not happen
                }

                // Save the file again.
                if (FreeImageAPI.FreeImage.Save(FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG, fipImg, filePath, FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.DEFAULT))
                {
                    // Do not forget to unload the image data held in memory
                    FreeImageAPI.FreeImage.Unload(fipImg);
                    fipImg.SetNull();
                }
            }
            catch (Exception)
            {
                try
                {
                    // Display previous image
                    interfaceImage.Source = new BitmapImage(new Uri(_imageFileNameBMP, UriKind.Absolute));

                    FreeImageAPI.FreeImage.Unload(fipImg);
                    fipImg.SetNull();
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                    throw;
                }

            }
        }


        private void buttonInvert_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                string imageInvertedDipslayed_FileName = _imageFileNameBMP.Replace(".png", "_strechedInverted.png");
                string imageStrechedDipslayed_FileName = _imageFileNameBMP.Replace(".png", "_streched.png");

                if (File.Exists(imageInvertedDipslayed_FileName))
                {
                    interfaceImage.Source = new BitmapImage(new Uri(imageInvertedDipslayed_FileName, UriKind.Absolute));
                }
                else
                {
                    //if not streched => realtime calculation
                    if (!File.Exists(imageStrechedDipslayed_FileName))
                    {
                        StrechImage(imageStrechedDipslayed_FileName);
                        Invert(imageStrechedDipslayed_FileName, imageInvertedDipslayed_FileName);
                        interfaceImage.Source = new BitmapImage(new Uri(imageInvertedDipslayed_FileName, UriKind.Absolute));
                    }
                    else
                    {
                        Invert(imageStrechedDipslayed_FileName, imageInvertedDipslayed_FileName);
                        interfaceImage.Source = new BitmapImage(new Uri(imageInvertedDipslayed_FileName, UriKind.Absolute));
                    }

                }

            }
            catch
            {
                MessageBox.Show("Oups image manipulation crashed");
            }

        }

        private void Invert(string filePath, string filePathInverted)
        {
            var fipImg = new FreeImageAPI.FIBITMAP();

            try
            {
                //Load file 
                fipImg = FreeImageAPI.FreeImage.Load(FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG, filePath, FreeImageAPI.FREE_IMAGE_LOAD_FLAGS.DEFAULT);

                if (fipImg.IsNull)
                {
                    throw (new Exception()); // Some strange generic exception, that should not happen
                }

                Byte[] brightnessLookupTable = new Byte[256]; // Byte array of length 256 

                // Create the LUT with invertion = TRUE
                FreeImageAPI.FreeImage.GetAdjustColorsLookupTable(brightnessLookupTable, 1, 1, 1, true);

                // Now do the adjustment
                if (!FreeImageAPI.FreeImage.AdjustCurve(fipImg, brightnessLookupTable, FreeImageAPI.FREE_IMAGE_COLOR_CHANNEL.FICC_RGB))
                {
                    // Something went wrong here...
                    throw (new Exception()); // Some strange generic exception, that should not happen
                }

                // Save the file again.
                if (FreeImageAPI.FreeImage.Save(FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG, fipImg, filePathInverted, FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.DEFAULT))
                {
                    // Do not forget to unload the image data held in memory
                    FreeImageAPI.FreeImage.Unload(fipImg);
                    fipImg.SetNull();
                }
            }
            catch (Exception)
            {
                try
                {
                    // Display previous image
                    interfaceImage.Source = new BitmapImage(new Uri(_imageFileNameBMP, UriKind.Absolute));
                    MessageBox.Show("Oups image manipulation crashed");

                    FreeImageAPI.FreeImage.Unload(fipImg);
                    fipImg.SetNull();
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }

            }
        }


        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
            //Open file dialog in order to esily select file to display 

            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Filter = "Images | *.png";

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _imageFileNameBMP = ofd.FileName;
                DisplayImageInPictureBox();
            }
        }

        private void buttonReinit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                interfaceImage.Source = new BitmapImage(new Uri(_imageFileNameBMP, UriKind.Absolute));
            }
            catch
            {
                MessageBox.Show("Oups image not found");
            }
        }




        //-------------------------------------Manage meridian flip-------------------------------------------



        private void CheckBoxCurrentRA_Checked(object sender, RoutedEventArgs e)
        {
            textBoxDECmin.Text = ConfigurationManager.AppSettings.Get("MERIDIAN_FLIP_DELAY").ToString();
            buttonGOTO.Content = "check meridian flip parameters";

            _isAutoMeridianFlip = true;
            textBoxRAHH.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
            textBoxRAMM.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
            textBoxRASS.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
            textBoxDECmin.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
        }

        private void CheckBoxCurrentRA_Unchecked(object sender, RoutedEventArgs e)
        {
            _isAutoMeridianFlip = false;
            textBoxRAHH.Foreground = System.Windows.Media.Brushes.Wheat;
            textBoxRAHH.IsReadOnly = false;
            textBoxRAMM.Foreground = System.Windows.Media.Brushes.Wheat;
            textBoxRAMM.IsReadOnly = false;
            textBoxRASS.Foreground = System.Windows.Media.Brushes.Wheat;
            textBoxRASS.IsReadOnly = false;

            textBoxDECmin.Foreground = System.Windows.Media.Brushes.Wheat;
            textBoxDECmin.IsReadOnly = false;

            buttonGOTO.Content = "GO TO";

        }

        private void ConvertCulminationToTime()
        {
            if (_isAutoMeridianFlip)
            {

                // test if culminating time is before midnight => add one day
                // Autorise meridian flip now
                _canMeridianFlip = true;
                DateTime now = DateTime.Now;
                Int32 hh = Int32.Parse(textBoxRAHH.Text);
                Int32 mm = Int32.Parse(textBoxRAMM.Text);
                Int32 ss = Int32.Parse(textBoxRASS.Text);

                _meridianTime = new System.DateTime(now.Year, now.Month, now.Day, hh, mm, ss);


                if (hh < now.Hour)
                {
                    //add one day
                    _meridianTime = _meridianTime.AddDays(1);
                }

                // add the configured delay after culmination to the meridian flip time
                Int32 mmp = Int32.Parse(textBoxDECmin.Text);
                _meridianTime = _meridianTime.AddMinutes(mmp);





            }
        }


        private void MeridianFlip()
        {

            try
            {
                if (MyTelescope.SideOfPier == PierSide.pierEast)
                {
                    MyTelescope.SideOfPier = PierSide.pierWest;
                }
                else if (MyTelescope.SideOfPier == PierSide.pierWest)
                {
                    MyTelescope.SideOfPier = PierSide.pierEast;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }






        private void Imaging()
        {

            MyCamera.StartExposure(_duration, true);



            //lock the thread to wait for image to be ready
            while (!MyCamera.ImageReady)
            {
                Thread.Sleep(1000);
            }


            if (MyCamera.ImageReady)
            {
                //Read effective exposure duration
                _effectiveDuration = Math.Round(MyCamera.LastExposureDuration, 0);

                // Writes the format chosen for the series; Astrometry() solves that file.
                if (_fileExtentsion == ".TIFF")
                {
                    CreateImageTIFF();
                    CreateBitmap();
                }

                if (_fileExtentsion == ".FITS")
                {
                    CreateImageFITS();
                    CreateBitmap();
                }

                _isImagingForMeridianFlip = false;

            }


        }

        private void Astrometry()
        {
            // The image Imaging() has just written, in the format chosen for the series.
            string imageFileName = _fileExtentsion == ".TIFF" ? _imageFileNameTIFF : _imageFileNameFITS;

            //Launch ASTAP plate solving
            System.Diagnostics.Process process = new System.Diagnostics.Process();

            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            startInfo.FileName = _astapPath;

            startInfo.Arguments = BuildASTAPCommandParameters(imageFileName);
            process.StartInfo = startInfo;

            process.Start();

            ////Wait until plate solving exits
            int seconds = 0;
            while (!process.HasExited)
            {
                if (seconds == 30)
                {
                    break;
                }

                Thread.Sleep(1000);
                seconds++;
            }

            // Only exit code 0 counts as a successful solve. The solution is then read from a .wcs
            // file written next to the image with the same base name.
            if (process.HasExited && process.ExitCode == 0)
            {
                FileInfo f = new FileInfo(imageFileName);
                // For example, M31_...FITS or M31_...TIFF becomes M31_...wcs.
                string fileName = System.IO.Path.ChangeExtension(f.Name, ".wcs");
                string filePathComplete = System.IO.Path.Combine(f.DirectoryName, fileName);



                if (!File.Exists(filePathComplete))
                { _isAstrometringForMeridianFlip = false; return; }




                string[] lines = System.IO.File.ReadAllLines(filePathComplete);

                string CRVAL1Value = "";
                string CRVAL2Value = "";
                string CDELT1Value = "";
                string CROTA1Value = "";

                foreach (string line in lines)
                {
                    if (line.IndexOf("CRVAL1") > -1)
                    {
                        CRVAL1Value = line.Split('/')[0].Split('=')[1];
                    }
                    if (line.IndexOf("CRVAL2") > -1)
                    {
                        CRVAL2Value = line.Split('/')[0].Split('=')[1];
                    }
                    if (line.IndexOf("CDELT1") > -1)
                    {
                        CDELT1Value = line.Split('/')[0].Split('=')[1];
                    }
                    if (line.IndexOf("CROTA1") > -1)
                    {
                        CROTA1Value = line.Split('/')[0].Split('=')[1];
                    }

                }



                //stick RA value
                string CRVAL1ValueStrick = CRVAL1Value.Split('E')[0].Replace(" ", "");
                // The value must contain an 'E', or indexing [1] throws.
                string CRVAL1Expo = CRVAL1Value.Split('E')[1];


                double newDegRA = GetRA(ref CRVAL1ValueStrick, ref CRVAL1Expo);


                //stick DEC value
                string CRVAL2ValueStrick = CRVAL2Value.Split('E')[0].Replace(" ", "");
                string CRVAL2Expo = CRVAL2Value.Split('E')[1];

                double decDec = GetDEC(ref CRVAL2ValueStrick, ref CRVAL2Expo);

                string CROTA1ValueStrick = CROTA1Value.Split('E')[0].Replace(" ", "");
                string CROTA1Expo = CROTA1Value.Split('E')[1];
                double finalAngle = Math.Round(GetANGLE(ref CROTA1ValueStrick, ref CROTA1Expo), 2);

                string CDELT1ValueStrick = CDELT1Value.Split('E')[0].Replace(" ", "");
                string CDELT1Expo = CDELT1Value.Split('E')[1];
                double finalresolution = Math.Round(GetRESOLUTION(ref CDELT1ValueStrick, ref CDELT1Expo) * 3600, 4);

                //sync telescope to resolved coordinates
                string hms = utilitaireASCOM.DegreesToHMS(newDegRA);

                double rah = TimeSpan.Parse(hms).TotalHours;



                //set JNow coordinates
                Transform.SetJ2000(rah, decDec);

                //sync with JNow coordinates
                MyTelescope.SyncToCoordinates(Transform.RAApparent, Transform.DECApparent);

            }

            _isAstrometringForMeridianFlip = false;

            return;

        }


        /// <summary>
        /// Passes only -f with the quoted image path, so quoting keeps paths with spaces intact.
        /// </summary>
        private string BuildASTAPCommandParameters(string imageFileName)
        {
            StringBuilder PS_Arg = new StringBuilder();

            //Image file

            PS_Arg.Append(" ");

            PS_Arg.Append("-f");
            PS_Arg.Append(" ");
            PS_Arg.Append("\"" + imageFileName + "\"");

            return PS_Arg.ToString();

        }

        /// <summary>
        /// Parses a mantissa/exponent pair made by Astrometry(): value = mantissa × 10^exponent.
        /// For example, "3.0" and "-4" give 0.0003. The minus sign is removed and applied by hand,
        /// and a '+' on the exponent is dropped before parsing.
        /// </summary>
        private double GetRESOLUTION(ref string CDELT1Value, ref string CDELT1Expo)
        {
            double coeff;

            //Test if coeff is positive or negative
            if (CDELT1Value.IndexOf("-") > -1)
            {
                //Remove minus from string
                CDELT1Value = CDELT1Value.Replace("-", "");

                //then multiply positive number by -1
                coeff = (-1) * double.Parse(CDELT1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                coeff = double.Parse(CDELT1Value, CultureInfo.InvariantCulture);
            }


            double expo = 0;

            //Test if exposant is positive or negative
            if (CDELT1Expo.IndexOf("-") > -1)
            {
                //Remove minus from string
                CDELT1Expo = CDELT1Expo.Replace("-", "");

                //then multiply positive number by -1
                expo = (-1) * double.Parse(CDELT1Expo);

            }
            else
            {
                //comme number is alway positive, remove it and test true_value
                CDELT1Expo = CDELT1Expo.Replace("+", "");

                expo = double.Parse(CDELT1Expo);

            }

            coeff = coeff * (Math.Pow(10, expo));

            return coeff;


        }

        private static double GetANGLE(ref string CROTA1Value, ref string CROTA1Expo)
        {
            double coeff;

            //Test if coeff is positive or negative
            if (CROTA1Value.IndexOf("-") > -1)
            {
                //Remove minus from string
                CROTA1Value = CROTA1Value.Replace("-", "");

                //then multiply positive number by -1
                coeff = (-1) * double.Parse(CROTA1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                coeff = double.Parse(CROTA1Value, CultureInfo.InvariantCulture);
            }


            double expo = 0;

            //Test if exposant is positive or negative
            if (CROTA1Expo.IndexOf("-") > -1)
            {
                //Remove minus from string
                CROTA1Expo = CROTA1Expo.Replace("-", "");

                //then multiply positive number by -1
                expo = (-1) * double.Parse(CROTA1Expo);

            }
            else
            {
                //comme number is alway positive, remove it and test true_value
                CROTA1Expo = CROTA1Expo.Replace("+", "");

                expo = double.Parse(CROTA1Expo);

            }

            coeff = coeff * (Math.Pow(10, expo));

            return coeff;


        }

        private static double GetDEC(ref string CRVAL2Value, ref string CRVAL2Expo)
        {
            double coeff;

            //Test if coeff is positive or negative
            if (CRVAL2Value.IndexOf("-") > -1)
            {
                //Remove minus from string
                CRVAL2Value = CRVAL2Value.Replace("-", "");

                //then multiply positive number by -1
                coeff = (-1) * double.Parse(CRVAL2Value, CultureInfo.InvariantCulture);
            }
            else
            {
                coeff = double.Parse(CRVAL2Value, CultureInfo.InvariantCulture);
            }


            double expo = 0;

            //Test if exposant is positive or negative
            if (CRVAL2Expo.IndexOf("-") > -1)
            {
                //Remove minus from string
                CRVAL2Expo = CRVAL2Expo.Replace("-", "");

                //then multiply positive number by -1
                expo = (-1) * double.Parse(CRVAL2Expo);

            }
            else
            {
                //comme number is alway positive, remove it and test true_value
                CRVAL2Expo = CRVAL2Expo.Replace("+", "");

                expo = double.Parse(CRVAL2Expo);

            }

            coeff = coeff * (Math.Pow(10, expo));

            return coeff;


        }

        private static double GetRA(ref string CRVAL1Value, ref string CRVAL1Expo)
        {
            double coeff;

            //Test if coeff is positive or negative
            if (CRVAL1Value.IndexOf("-") > -1)
            {
                //Remove minus from string
                CRVAL1Value = CRVAL1Value.Replace("-", "");

                //then multiply positive number by -1
                coeff = (-1) * double.Parse(CRVAL1Value, CultureInfo.InvariantCulture);
            }
            else
            {
                coeff = double.Parse(CRVAL1Value, CultureInfo.InvariantCulture);
            }


            double expo = 0;

            //Test if exposant is positive or negative
            if (CRVAL1Expo.IndexOf("-") > -1)
            {
                //Remove minus from string
                CRVAL1Expo = CRVAL1Expo.Replace("-", "");

                //then multiply positive number by -1
                expo = (-1) * double.Parse(CRVAL1Expo);

            }
            else
            {
                //comme number is alway positive, remove it and test true_value
                CRVAL1Expo = CRVAL1Expo.Replace("+", "");

                expo = double.Parse(CRVAL1Expo);

            }

            coeff = coeff * (Math.Pow(10, expo));

            return coeff;
        }

        private void Pointing()
        {

            MyTelescope.TargetRightAscension = _MeridianFlipRA;
            MyTelescope.TargetDeclination = _MeridianFlipDEC;

            MyTelescope.SlewToTargetAsync();

            _isPointingAfterMeridianFlip = false;
        }

        private void CheckMeridianFlipParameters()
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^[0-9]{1,2}$");

            //Check if 3 first elements are numeric

            if (!regex.IsMatch(textBoxRAHH.Text) || !regex.IsMatch(textBoxRAMM.Text) || !regex.IsMatch(textBoxRASS.Text) || !regex.IsMatch(textBoxDECmin.Text))
            {
                MessageBox.Show("Bad inputs!");
                CheckBoxCurrentRA.IsChecked = false;
                _isAutoMeridianFlip = false;
                return;

            }
            else
            {
                if (Int32.Parse(textBoxRAHH.Text) < 0 || Int32.Parse(textBoxRAHH.Text) > 23
                    || Int32.Parse(textBoxRAMM.Text) < 0 || Int32.Parse(textBoxRAMM.Text) > 59
                    || Int32.Parse(textBoxRASS.Text) < 0 || Int32.Parse(textBoxRASS.Text) > 59
                    || Int32.Parse(textBoxDECmin.Text) < 0 || Int32.Parse(textBoxDECmin.Text) > 59)
                {
                    MessageBox.Show("Please check input values !");
                    CheckBoxCurrentRA.IsChecked = false;
                    _isAutoMeridianFlip = false;
                    return;
                }
            }


            //Save mmp to config file
            ConfigurationManager.RefreshSection("appSettings");
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            configFile.AppSettings.Settings["MERIDIAN_FLIP_DELAY"].Value = textBoxDECmin.Text;

            configFile.AppSettings.SectionInformation.ForceSave = true;

            configFile.Save(ConfigurationSaveMode.Modified);




        }




        //----------------------------------------------meridian flip background worker------------------------------------

        private void MeridianFlipBackgroudWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // A failed flip no longer holds the capture loop, which waits while it runs.
                _isMeridianFlipping = false;
                if (countErrorMF == 0)
                {
                    MessageBox.Show("Oups something went wrong...Meridian flip failed");
                    countErrorMF++;
                }

            }
            else if (e.Cancelled)
            {

                return;

            }
            else
            {
                if (countSuccessMF == 0)
                {
                    _isMeridianFlipping = false;
                    MessageBox.Show("Meridian flip complete");

                    countSuccessMF++;
                }

            }
        }

        private void MeridianFlipBackgroudWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 7000)
            {
                toolStripStatusLabel2.Content = "Stoping PHD2...";
                toolStripStatusLabel3.Content = "";
            }
            if (e.ProgressPercentage == 7001)
            {
                toolStripStatusLabel2.Content = "Restarting PHD2...";
                toolStripStatusLabel3.Content = "";
            }
            if (e.ProgressPercentage == 9981)
            {
                toolStripStatusLabel2.Content = "Flipping and waiting...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 6666)
            {
                toolStripStatusLabel2.Content = "Impossible to flip...";
                toolStripStatusLabel3.Content = "";
            }


            if (e.ProgressPercentage == 9982)
            {
                toolStripStatusLabel2.Content = "Imaging...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9983)
            {
                toolStripStatusLabel2.Content = "Astrometry...";
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9984)
            {
                toolStripStatusLabel2.Content = "Pointing to RA: " + utilitaireASCOM.HoursToHMS(_MeridianFlipRA) + " DEC: " + utilitaireASCOM.DegreesToDMS(_MeridianFlipDEC, ":", ":", "");
                toolStripStatusLabel3.Content = "";
            }

            if (e.ProgressPercentage == 9985)
            {
                toolStripStatusLabel2.Content = "End Of Auto Meridian Flip...";
                toolStripStatusLabel3.Content = "";
            }
        }

        private void MeridianFlipBackgroudWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!_isMeridianFlipping)
            {
                _isMeridianFlipping = true;

                //terminate actual guiding before flipping
                if (!_isSnapshot)
                {
                    MeridianFlipBackgroudWorker.ReportProgress(7000);

                    _guider.Connect();
                    _guider.StopCapture(10);
                    Thread.Sleep(2000);
                }


                //Execute flip

                MeridianFlipBackgroudWorker.ReportProgress(9981);

                try
                {
                    MeridianFlip();
                    Thread.Sleep(60000);
                }
                catch
                {
                    MeridianFlipBackgroudWorker.ReportProgress(6666);
                }



                //restart guiding
                if (!_isSnapshot)
                {
                    MeridianFlipBackgroudWorker.ReportProgress(7001);

                    _guider.Connect();
                    _guider.Guide(_settlePixels, _settleTime, _settleTimeout);
                    WaitForSettleDone(_guider);

                    while (_guider.IsSettling())
                    {
                        Thread.Sleep(1000);
                    }
                }

                //Make Image
                MeridianFlipBackgroudWorker.ReportProgress(9982);

                _isImagingForMeridianFlip = true;
                Imaging();

                while (_isImagingForMeridianFlip)
                {
                    Thread.Sleep(1000);
                }


                //Make astrometry


                MeridianFlipBackgroudWorker.ReportProgress(9983);

                _isAstrometringForMeridianFlip = true;
                Astrometry();

                while (_isAstrometringForMeridianFlip)
                {
                    Thread.Sleep(1000);
                }

                //Terminate capturing phd2
                if (!_isSnapshot)
                {
                    MeridianFlipBackgroudWorker.ReportProgress(7000);

                    //terminate actual guiding before flipping
                    _guider.Connect();
                    _guider.StopCapture(10);
                    Thread.Sleep(2000);
                }

                //Point

                MeridianFlipBackgroudWorker.ReportProgress(9984);

                _isPointingAfterMeridianFlip = true;
                Pointing();

                while (_isPointingAfterMeridianFlip)
                {
                    Thread.Sleep(1000);
                }

                //restart guiding
                if (!_isSnapshot)
                {
                    MeridianFlipBackgroudWorker.ReportProgress(7001);

                    _guider.Connect();
                    _guider.Guide(_settlePixels, _settleTime, _settleTimeout);
                    WaitForSettleDone(_guider);

                    while (_guider.IsSettling())
                    {
                        Thread.Sleep(1000);
                    }
                }

                MeridianFlipBackgroudWorker.ReportProgress(9985);


            }

            return;


        }
    }
}

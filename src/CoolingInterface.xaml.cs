/*
 * Lowers an ASCOM camera's sensor temperature in stages toward a typed target, while a one-second
 * dispatcher timer shows the current temperature and cooler power. Start validates the inputs in
 * InitCoolingSettings, which fills the shared fields, and then runs a BackgroundWorker. Its DoWork
 * loop sets each intermediate setpoint, waits up to 60 one-second polls for the sensor to come
 * within 0.2 degrees of it, and then holds a thermalisation pause. DoWork reports status through
 * ReportProgress codes that ProgressChanged turns into label text on the UI thread. Stop and
 * closing only request cancellation, and the loop checks for it at the start of each step.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

//ASCOM namespaces
using ASCOM.Utilities;
using ASCOM.DriverAccess;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour CoolingInterface.xaml
    /// </summary>
    public partial class CoolingInterface : Window
    {
        /// <summary>
        /// Set only by the two-argument constructor; the parameterless one leaves this and
        /// MainWindow null.
        /// </summary>
        Camera MyCamera;
        MainWindow MainWindow;

        /// <summary>
        /// Its handlers and cancellation support are attached in Window_Loaded, so a run can only
        /// start after the window has loaded.
        /// </summary>
        BackgroundWorker CoolerBackgroundWorker = new BackgroundWorker();

        System.Windows.Threading.DispatcherTimer timer1 = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Reading taken when Start is clicked, rounded to 2 decimals; used only to count
        /// iterations and to validate the target.
        /// </summary>
        double _sensorTemp;
        double _targetTemp;
        double _step;
        /// <summary>
        /// Pause length in milliseconds: the seconds typed in textBoxPause times 1000.
        /// </summary>
        int _pause;

        /// <summary>
        /// Set when a setpoint is not reached within 60 polls; DoWork then ends as cancelled.
        /// </summary>
        bool _hasToEscapeForTimeOut;

        bool _isCooling;
        /// <summary>
        /// The loop runs from _currentStep to this value inclusive, so 10 iterations give 11
        /// passes. Once the target is reached, later passes set the target again.
        /// </summary>
        int _coolingIterations;
        double _setPoint;
        /// <summary>
        /// Seconds waited for the current setpoint, reset to 0 after each step reaches it.
        /// </summary>
        int _countToEscape;

        /// <summary>
        /// First loop index; reset to 0 by InitCoolingSettings and advanced after each completed
        /// step.
        /// </summary>
        int _currentStep;

        public CoolingInterface()
        {
            InitializeComponent();
        }

        public CoolingInterface(Camera camera, MainWindow mainWindow)
        {
            InitializeComponent();
            MyCamera = camera;
            MainWindow = mainWindow;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The window's polling and its cooling run end with it.
            timer1.Stop();
            // This only sets the cancellation flag; a wait or pause already in progress runs to
            // its end.
            CoolerBackgroundWorker.CancelAsync();
            // Tells the owning main window that this window is going away.
            MainWindow.killCoolingInterface();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxTargetTemp.Text = "-10";
            // Reads the camera straight away, so MyCamera must be set before the window loads.
            textBoxCurrentTemp.Text = Math.Round(MyCamera.CCDTemperature,2).ToString();
            textBoxPause.Text = "30";
            textBoxStep.Text = "3";

            CoolerBackgroundWorker.WorkerReportsProgress = true;
            CoolerBackgroundWorker.WorkerSupportsCancellation = true;
            CoolerBackgroundWorker.DoWork += CoolerBackgroundWorker_DoWork;
            CoolerBackgroundWorker.ProgressChanged += CoolerBackgroundWorker_ProgressChanged;
            CoolerBackgroundWorker.RunWorkerCompleted += CoolerBackgroundWorker_RunWorkerCompleted;

            // The readout starts on load, whether or not a cooling run is started.
            timer1.Tick += new EventHandler(timer1_Tick);
            timer1.Interval = new TimeSpan(0, 0, 1);
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (MyCamera == null)
                return;
            if(!MyCamera.Connected)
                return;

            //Monitor sensor temperature and camera power
            textBoxCurrentTemp.Text = Math.Round(MyCamera.CCDTemperature, 2).ToString();
            // If the cooler is off or the driver cannot report power, the last shown value stays
            // in the box.
            if (MyCamera.CoolerOn && MyCamera.CanGetCoolerPower)
                textBoxCoolingPower.Text = Math.Round(MyCamera.CoolerPower, 2).ToString();

        }

        private void buttonStartCooling_Click(object sender, RoutedEventArgs e)
        {
            // Only one run at a time. A click during a run leaves the fields the running loop
            // reads as they are.
            if (CoolerBackgroundWorker.IsBusy)
            {
                return;
            }

            //Input verification and init cooling class
            try
            {
                // Throws on invalid input, including the FormatException from parsing text that is
                // not a number.
                InitCoolingSettings();
                // Restarts the readout if an earlier invalid Start stopped it.
                timer1.Start();
            }catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Any invalid input also stops the live readout, until the next valid Start.
                timer1.Stop();
                return;
            }

            CoolerBackgroundWorker.RunWorkerAsync();
        }

        private void buttonStopCooling_Click(object sender, RoutedEventArgs e)
        {
            if (CoolerBackgroundWorker.IsBusy)
            {
                CoolerBackgroundWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Runs on a worker thread and calls the camera driver from there. Any exception thrown
        /// here reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private void CoolerBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //First check if connected
            if (MyCamera == null)
            {
                CoolerBackgroundWorker.ReportProgress(888); //-> reported as - camera not connected -
                e.Cancel = true;
                return;
            }

            //Turn on cooler
            if (!MyCamera.CoolerOn)
                MyCamera.CoolerOn = true;

            //Loop on progressive cooling step
            for(int i=_currentStep; i<=_coolingIterations; i++)
            {
                if (CoolerBackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                if (!_isCooling)
                {
                    // Example: a reading of 12.34 with step 3 gives 9.34; a reading of -8.5 with
                    // target -10 gives -11.5, which is clamped to -10.
                    _setPoint = Math.Round(MyCamera.CCDTemperature, 2) - _step;
                    if (_setPoint < _targetTemp)
                    {
                        _setPoint = _targetTemp;
                    }

                    MyCamera.SetCCDTemperature = _setPoint;
                    // Convert.ToInt32 rounds to the nearest whole number, so the label shows 9 for
                    // a setpoint of 9.34.
                    int setPointInt = Convert.ToInt32(_setPoint);
                    _isCooling = true;
                    CoolerBackgroundWorker.ReportProgress(setPointInt);

                    //Wait for reaching setpoint

                    while (Math.Round(MyCamera.CCDTemperature, 2) - _setPoint > 0.2)
                    {
                        // Polls once a second until the reading is at most 0.2 above the setpoint;
                        // a reading of 9.50 against 9.34 differs by 0.16 and ends the wait.
                        System.Threading.Thread.Sleep(1000);
                        _countToEscape++;

                        //Time out for reaching setpoint temperature
                        if (_countToEscape == 60)
                        {
                            // 60 polls is about one minute per step.
                            CoolerBackgroundWorker.ReportProgress(999); // -> reported as - Cooling aborted due to time out -
                            _hasToEscapeForTimeOut = true;
                            break;
                        }
                    }

                    // A timeout ends the whole run as cancelled, so RunWorkerCompleted shows
                    // "Cooling Canceled".
                    if (_hasToEscapeForTimeOut)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Each step gets its own 60-second allowance.
                    _countToEscape = 0;

                    //Thermalisation pause
                    int sec = 0;
                    int ms = 0;
                    // With _pause at 30000 the body runs for ms = 0, 1000, … 30000, so the pause
                    // takes 31 one-second sleeps and reports 777 every second.
                    while (ms <= _pause)
                    {
                        CoolerBackgroundWorker.ReportProgress(777); // -> reported as - Thermalisation pause -

                        System.Threading.Thread.Sleep(1000);
                        sec = sec + 1;
                        ms = 1000 * sec;
                    }

                    _currentStep++;
                    _isCooling = false;
                }
            }
        }

        /// <summary>
        /// Number of steps needed to cover the gap, rounded to the nearest whole number. Example:
        /// sensor 20, target -10, step 3 gives 30 / 3 = 10.
        /// </summary>
        private int GetIterations()
        {
            int iterations = (int)Math.Round((_sensorTemp - _targetTemp) / _step, 0);
            return iterations;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends. Cancelled covers Stop, a timeout and a missing
        /// camera.
        /// </summary>
        private void CoolerBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            else if (e.Cancelled)
            {
                MessageBox.Show("Cooling Canceled");
            }
            else
            {
                MessageBox.Show("Cooling Complete");
            }
        }

        private void CoolerBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 999)
            {
                labelComment.Content = "Cooling aborted due to time out";
            }else if (e.ProgressPercentage == 888)
            {
                labelComment.Content = "Camera not connected";
            }else if (e.ProgressPercentage == 777)
            {
                labelComment.Content = "Thermalisation pause";
            }
            else
            {
                // Any other value is a setpoint sent by DoWork.
                labelComment.Content = "Next setPoint = " + e.ProgressPercentage.ToString();
            }
        }

        /// <summary>
        /// Parses the three text boxes and resets all run state so each run starts from step 0. It
        /// throws an Exception whose message the Start handler shows. The fields are assigned
        /// before the checks run.
        /// </summary>
        private void InitCoolingSettings()
        {
            _sensorTemp = Math.Round(MyCamera.CCDTemperature, 2);
            _targetTemp = Double.Parse(textBoxTargetTemp.Text);
            _step = Double.Parse(textBoxStep.Text);
            // Example: "30" becomes 30000 ms.
            _pause = int.Parse(textBoxPause.Text) * 1000;

            _hasToEscapeForTimeOut = false;

            _isCooling = false;

            _coolingIterations = GetIterations();

            _countToEscape = 0;

            _currentStep = 0;

            //Input and init data control

            if (MyCamera == null)
            {
                throw new Exception("Camera not connected");
            }

            if (!MyCamera.CanSetCCDTemperature)
            {
                throw new Exception("Camera can not modify setpoint");
            }

            // Compares the typed target with the reading rounded to 2 decimals.
            if (_targetTemp == _sensorTemp)
            {
                throw new Exception("Cooling is not possible, same temperatures");
            }

            // A target above the reading would give negative iterations and no cooling step.
            if (_targetTemp > _sensorTemp)
            {
                throw new Exception("Cooling is not possible, target temperature above sensor temperature");
            }

            try
            {
                // Rejects a target more than 40 degrees below a fresh reading; for example, with a
                // reading of 15 the lowest allowed target is -25.
                if (_targetTemp < Math.Round(MyCamera.CCDTemperature, 2) - 40)
                {
                    throw new Exception("Delta temperature is too large");
                }
            }
            catch (Exception ex) when (ex.Message != "Delta temperature is too large")
            {
                 throw new Exception("Please Check target temperature format");
            }

            if(CoolerBackgroundWorker == null)
            {
                throw new Exception("Something went wrong...");
            }
        }
    }
}

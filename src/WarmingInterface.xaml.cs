/*
 * Warms an ASCOM camera's sensor in steps up to a target temperature. A one-second DispatcherTimer
 * refreshes the displayed sensor temperature and cooler power. A BackgroundWorker runs the
 * stepping loop: each step raises the setpoint by the step size, capped at the target, waits for
 * the sensor to come within 0.2 degrees, then pauses before the next step. LaunchWarming has to
 * run InitWarmingSettings before starting the worker, because the loop reads the fields it fills.
 * The worker reports status as progress codes that ProgressChanged turns into label text, and on
 * normal completion the cooler is switched off.
 */
using ASCOM.DriverAccess;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ASTROMIRA_WPF
{
  /// <summary>
  /// Logique d'interaction pour WarmingInterface.xaml
  /// </summary>
  public partial class WarmingInterface : Window
  {
    Camera MyCamera;
    // variables propres à la classe
    MainWindow MainWindow;

    private BackgroundWorker WarmingBackgroundWorker = new BackgroundWorker();

    // déclaration d'un timer pour le rafraichissement graphique des données
    private DispatcherTimer timer1 = new DispatcherTimer();
    /// <summary>
    /// These fields hold one warming run's settings and progress; InitWarmingSettings sets them on
    /// the UI thread, then the worker loop reads and updates them.
    /// </summary>
    private double _sensorTemp;
    private double _targetTemp;
    private double _step;
    private int _pause;
    private bool _hasToEscapeForTimeOut;
    private bool _isWarming;
    private int _warmingIterations;
    private double _setPoint;
    private int _countToEscape;
    private int _currentStep;

    public WarmingInterface()
    {
      this.InitializeComponent();
    }
    public WarmingInterface(Camera camera, MainWindow mainWindow)
    {
      this.InitializeComponent();
      this.MyCamera = camera;
      MainWindow = mainWindow;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // The window's polling and its warming run end with it.
      timer1.Stop();
      WarmingBackgroundWorker.CancelAsync();
      this.MainWindow.killWarmingInterface();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {

      textBoxTargetTemp.Text = "10";
      textBoxCurrentTemp.Text = System.Math.Round(MyCamera.CCDTemperature, 2).ToString();
      textBoxPause.Text = "30";
      textBoxStep.Text = "3";

      WarmingBackgroundWorker.WorkerReportsProgress = true;
      WarmingBackgroundWorker.WorkerSupportsCancellation = true;
      WarmingBackgroundWorker.DoWork += new DoWorkEventHandler(WarmingBackgroundWorker_DoWork);
      WarmingBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(WarmingBackgroundWorker_ProgressChanged);
      WarmingBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WarmingBackgroundWorker_RunWorkerCompleted);

      // configuration du timer1 qui pilote les lectures régulières des paramètres
      //   1 tick = 1s
      timer1.Tick += new EventHandler(timer1_Tick);
      timer1.Interval = new TimeSpan(0, 0, 1);
      timer1.Start();
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
      if (MyCamera == null)
      {
        return;
      }
      // A disconnected camera leaves the displayed values as they were rather than reading its
      // properties.
      if (!MyCamera.Connected) { return; }
      textBoxCurrentTemp.Text = System.Math.Round(MyCamera.CCDTemperature, 2).ToString();
      if (MyCamera.CoolerOn)
      {
        if (MyCamera.CanGetCoolerPower)
        {
          textBoxCoolingPower.Text = System.Math.Round(MyCamera.CoolerPower, 2).ToString();
        }
      }
    }

    private void buttonStartWarming_Click(object sender, RoutedEventArgs e)
    {
      LaunchWarming();
    }

    public void LaunchWarming()
    {
      // RunWorkerAsync throws InvalidOperationException if the worker is already running, and a
      // running loop keeps the fields it reads.
      if (WarmingBackgroundWorker.IsBusy)
      {
        return;
      }
      try
      {
        InitWarmingSettings();
        // The timer is restarted here because a previously rejected Start stopped it.
        timer1.Start();
      }
      catch (Exception exception)
      {
        MessageBox.Show(exception.Message);
        // When the settings are rejected, the display stops refreshing until the next valid
        // Start.
        timer1.Stop();
        return;
      }
      WarmingBackgroundWorker.RunWorkerAsync();

    }


    private void InitWarmingSettings()
    {
      _sensorTemp = System.Math.Round(MyCamera.CCDTemperature, 2);
      _targetTemp = double.Parse(textBoxTargetTemp.Text);
      _step = double.Parse(textBoxStep.Text);
      // The pause box holds seconds and is stored in milliseconds, so "30" gives 30000.
      _pause = int.Parse(textBoxPause.Text) * 1000;
      _hasToEscapeForTimeOut = false;
      _isWarming = false;
      // GetIterations reads _targetTemp, _sensorTemp and _step, so it must follow their
      // assignment; it runs before the checks below, which only throw afterwards.
      _warmingIterations = GetIterations();
      _countToEscape = 0;
      _currentStep = 0;

      // control camera capability and temperatures
      if (!MyCamera.CanSetCCDTemperature)
      {
        throw new Exception("Camera can not modify setpoint");
      }
      if (_targetTemp == _sensorTemp)
      {
        throw new Exception("Warming is not possible, same temperatures");
      }
      // control temp chosen >= sensor temp
      if (_targetTemp < _sensorTemp)
      {
        throw new Exception("Warming is not possible, target temperature below sensor temperature");
      }

      // control maximum target temp
      if (_targetTemp > 20)
      {
        throw new Exception("Delta temperature is too large");
      }
      if (WarmingBackgroundWorker == null)
      {
        throw new Exception("Le CoolerBackgroundWorker n'est pas instancié");
      }
    }

    private int GetIterations()
    {
      // Worked example: sensor -5, target 10, step 3 gives (10 - (-5)) / 3 = 5 iterations; a
      // quotient of 2.5 rounds to even, giving 2.
      return (int)System.Math.Round(((_targetTemp - _sensorTemp) / _step), 0);
    }

    private void buttonStopWarming_Click(object sender, RoutedEventArgs e)
    {
      // Cancel the asynchronous operation.
      if (WarmingBackgroundWorker.IsBusy)
      {
        WarmingBackgroundWorker.CancelAsync();
      }
    }

    private void WarmingBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
    {
      if (MyCamera == null) { e.Cancel = true; return; }

      // The bound is inclusive, so 5 iterations give six passes; once the setpoint is capped at
      // the target, later passes set the target again.
      for (var i = _currentStep; i <= _warmingIterations; i++)
      {
        if (!WarmingBackgroundWorker.CancellationPending)
        {

          if (!_isWarming)
          {
            // Each setpoint is built from the measured temperature, not the previous setpoint: a
            // sensor at -5.0 with step 3 gives -2.0.
            _setPoint = System.Math.Round(MyCamera.CCDTemperature, 2) + _step;
            if (_setPoint > _targetTemp) { _setPoint = _targetTemp; }
            MyCamera.SetCCDTemperature = _setPoint;
            // This integer exists only for the progress report; ProgressChanged shows it as the
            // next setpoint.
            int setPointInt = Convert.ToInt32(_setPoint);
            _isWarming = true;

            // notification de progression
            WarmingBackgroundWorker.ReportProgress(setPointInt);

            // attente de l'atteinte du palier de température
            while (_setPoint - System.Math.Round(MyCamera.CCDTemperature, 2) > 0.2)
            {
              Thread.Sleep(1000);
              _countToEscape += 1;
              // After 60 polls without reaching the setpoint, code 999 is reported and the run is
              // abandoned.
              if (_countToEscape == 60)
              {
                // notification
                WarmingBackgroundWorker.ReportProgress(999);
                _hasToEscapeForTimeOut = true;
                break;
              }
            }
            // if time out for countin => break
            if (_hasToEscapeForTimeOut)
            {
              // Marking the run cancelled makes RunWorkerCompleted report a cancel, so the cooler
              // is left on.
              e.Cancel = true;
              break;
            }
            // The time-out counter restarts for each step, so each step gets its own 60 polls.
            _countToEscape = 0;
            // wait for the pause duration
            int sec = 0;
            int ms = 0;
            // The test is inclusive and starts at zero, so a 30000 ms pause sleeps 31 times; code
            // 777 is reported every second.
            while (ms <= _pause)
            {
              // notification stabilizing
              WarmingBackgroundWorker.ReportProgress(777);
              Thread.Sleep(1000);
              sec = sec + 1;
              ms = 1000 * sec;
            }
            _currentStep = _currentStep + 1;
            _isWarming = false;
          }

        }
        else
        {
          // Cancellation is only seen at the top of a pass, so Stop or closing the window takes
          // effect after the current wait and pause finish.
          e.Cancel = true;
          break;
        }
      }
    }

    // ProgressChanged event handler
    private void WarmingBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // Codes 999 and 777 come from the worker loop; any other value is shown as the next
      // setpoint.
      if (e.ProgressPercentage == 999)
      {
        labelComment.Content = "Warming aborted due to time out";
      }
      else if (e.ProgressPercentage == 888)
      {
        labelComment.Content = "Camera not connected";
      }
      else if (e.ProgressPercentage == 777)
      {
        labelComment.Content = "Thermalisation pause";
      }
      else
      {
        labelComment.Content = "Next setPoint = " + e.ProgressPercentage.ToString();
      }
    }

    // RunWorkerCompleted event handler
    private void WarmingBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // An exception thrown inside DoWork lands here; cancellation covers Stop, closing and
      // time-out, and only a run that finishes all passes turns the cooler off.
      if (e.Error != null)
      {
        MessageBox.Show(e.Error.Message);
      }
      else
      {
        if (e.Cancelled)
        {
          MessageBox.Show("Warming Canceled");
        }
        else
        {
          MyCamera.CoolerOn = false;
          MessageBox.Show("Warming Complete");
        }
      }
    }

  }
}

// Stand-in for the ASCOM platform (ASCOM.DriverAccess.Camera): a simulated monochrome 16-bit
// camera with a cooler. Each exposure makes a frame of sky background with a few star spots, ready
// once its duration has passed. The sensor temperature moves towards the setpoint while the cooler
// is on, and back to the ambient temperature when it is off.
using System;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    public class Camera : AscomDriver
    {
        private const double AmbientTemperature = 15;
        private const double DegreesPerSecond = 0.5;

        private readonly object thermalLock = new object();
        private readonly Random noise = new Random();
        private double temperature = AmbientTemperature;
        private DateTime lastThermalUpdate = DateTime.Now;
        private bool coolerOn;
        private DateTime exposureStart;
        private DateTime exposureEnd = DateTime.MaxValue;
        private int[,] frame;

        public Camera(string cameraId) : base(cameraId)
        {
            NumX = CameraXSize;
            NumY = CameraYSize;
        }

        public static string Choose(string cameraId)
        {
            return ChooseId(cameraId, "AstroMira.Stub.Camera");
        }

        public int CameraXSize
        {
            get { return 1600; }
        }

        public int CameraYSize
        {
            get { return 1200; }
        }

        public double PixelSizeX
        {
            get { return 3.75; }
        }

        public double PixelSizeY
        {
            get { return 3.75; }
        }

        public short BinX { get; set; } = 1;

        public short BinY { get; set; } = 1;

        public int NumX { get; set; }

        public int NumY { get; set; }

        public int MaxADU
        {
            get { return 65535; }
        }

        public SensorType SensorType
        {
            get { return SensorType.Monochrome; }
        }

        public short InterfaceVersion
        {
            get { return 2; }
        }

        public double ExposureMin
        {
            get { return 0.001; }
        }

        public double ExposureMax
        {
            get { return 3600; }
        }

        public bool CanAsymmetricBin
        {
            get { return false; }
        }

        public double ElectronsPerADU
        {
            get { return 1.0; }
        }

        public double FullWellCapacity
        {
            get { return 65535; }
        }

        public double LastExposureDuration { get; private set; }

        /// <summary>
        /// StartExposure ignores its light argument, so a requested dark frame also gets sky and
        /// stars, and it checks neither the duration nor the frame size, which ASCOM drivers reject
        /// with InvalidValueException when invalid.
        /// </summary>
        public void StartExposure(double duration, bool light)
        {
            if (!Connected)
            {
                // An unconnected camera throws InvalidOperationException in this stub, where ASCOM
                // drivers throw NotConnectedException.
                throw new InvalidOperationException("The camera is not connected");
            }
            exposureStart = DateTime.Now;
            exposureEnd = exposureStart.AddSeconds(duration);
            LastExposureDuration = duration;
            frame = MakeFrame(NumX, NumY);
        }

        public void StopExposure()
        {
            if (DateTime.Now < exposureEnd)
            {
                exposureEnd = DateTime.Now;
                LastExposureDuration = (exposureEnd - exposureStart).TotalSeconds;
            }
        }

        public bool ImageReady
        {
            get { return frame != null && DateTime.Now >= exposureEnd; }
        }

        public object ImageArray
        {
            get
            {
                if (!ImageReady)
                {
                    throw new InvalidOperationException("No image is ready");
                }
                return frame;
            }
        }

        public bool CanSetCCDTemperature
        {
            get { return true; }
        }

        public bool CanGetCoolerPower
        {
            get { return true; }
        }

        public bool CoolerOn
        {
            get { return coolerOn; }
            set { lock (thermalLock) { UpdateTemperature(); coolerOn = value; } }
        }

        public double SetCCDTemperature { get; set; } = AmbientTemperature;

        public double CCDTemperature
        {
            get { lock (thermalLock) { UpdateTemperature(); return temperature; } }
        }

        public double CoolerPower
        {
            get { return coolerOn ? Math.Max(0, Math.Min(100, (AmbientTemperature - CCDTemperature) * 2.5)) : 0; }
        }

        private void UpdateTemperature()
        {
            DateTime now = DateTime.Now;
            double step = DegreesPerSecond * (now - lastThermalUpdate).TotalSeconds;
            lastThermalUpdate = now;
            double target = coolerOn ? SetCCDTemperature : AmbientTemperature;
            temperature = target > temperature ? Math.Min(target, temperature + step) : Math.Max(target, temperature - step);
        }

        private int[,] MakeFrame(int width, int height)
        {
            int[,] image = new int[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    image[x, y] = 800 + noise.Next(40);
                }
            }

            // A few stars, each a gaussian spot, at fixed places of the field.
            double[,] stars = { { 0.5, 0.5 }, { 0.2, 0.3 }, { 0.7, 0.2 }, { 0.35, 0.75 }, { 0.8, 0.65 } };
            for (int s = 0; s < stars.GetLength(0); s++)
            {
                int cx = (int)(stars[s, 0] * width);
                int cy = (int)(stars[s, 1] * height);
                for (int x = Math.Max(0, cx - 12); x < Math.Min(width, cx + 12); x++)
                {
                    for (int y = Math.Max(0, cy - 12); y < Math.Min(height, cy + 12); y++)
                    {
                        double r2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                        image[x, y] = Math.Min(MaxADU, image[x, y] + (int)(40000 * Math.Exp(-r2 / 8.0)));
                    }
                }
            }
            return image;
        }
    }
}

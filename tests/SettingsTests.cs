using System.Configuration;
using Xunit;

// Under Mono, the first reads of the exe's configuration and the first loads of the exe race when
// test classes run at once; the program itself makes them on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AstroMira.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AppConfigHoldsEveryKeyTheProgramReadsAndSaves()
        {
            // Window_Loaded calls ToString() on these, and each Save path indexes Settings[key]:
            // a missing key throws.
            string[] keys =
            {
                "StarXml", "ObjectsXml", "EXTSOFT1", "EXTSOFT1PATH", "EXTSOFT2", "EXTSOFT2PATH", "PHD2",
                "ALL_SKY", "PLATESOLVER", "ASTAP", "FOCAL_LENGTH", "MERIDIAN_FLIP_DELAY", "LAST_TELESCOPE_USED",
                "LAST_CAMERA_USED", "LAST_FILTER_WHEEL_USED", "LAST_FOCUSER_USED", "LAST_IMAGE_DIRECTORY"
            };
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            foreach (string key in keys)
            {
                Assert.NotNull(ConfigurationManager.AppSettings.Get(key));
                Assert.NotNull(config.AppSettings.Settings[key]);
            }
            // The meridian flip delay is read as a number of minutes.
            int.Parse(ConfigurationManager.AppSettings.Get("MERIDIAN_FLIP_DELAY"));
        }
    }
}

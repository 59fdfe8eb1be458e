/*
 * Edits the external program paths kept in the executable's appSettings: PHD2, two additional
 * programs with a name and path each, all-sky, plate solver and ASTAP. On load it re-reads the
 * section and copies each key into its text box. The browse buttons fill a path box from a file
 * dialog limited to executables. Validate writes every box back to the executable's configuration
 * and saves it, and every key must already exist there.
 */
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;
using ListBox = System.Windows.Controls.ListBox;
using Application = System.Windows.Application;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Drops the cached section so values saved earlier in this session by Validate are
            // shown, not the values read at startup.
            ConfigurationManager.RefreshSection("appSettings");

            //Set PHD2 path from app.config
            var appSettingsPHD2 = ConfigurationManager.AppSettings.Get("PHD2");
            // AppSettings.Get returns null for a missing key.
            textBoxPHD2Path.Text = appSettingsPHD2;

            //Set Additionnal Software 1 name and path from app.config
            var appSettingsEXTSOFT1 = ConfigurationManager.AppSettings.Get("EXTSOFT1");
            textBoxAdditionnalSoftware1Name.Text = appSettingsEXTSOFT1;

            var appSettingsEXTSOFT1PATH = ConfigurationManager.AppSettings.Get("EXTSOFT1PATH");
            textBoxAdditionnalSoftware1Path.Text = appSettingsEXTSOFT1PATH;

            //Set Additionnal Software 2 name and path from app.config
            var appSettingsEXTSOFT2 = ConfigurationManager.AppSettings.Get("EXTSOFT2");
            textBoxAdditionnalSoftware2Name.Text = appSettingsEXTSOFT2;

            var appSettingsEXTSOFT2PATH = ConfigurationManager.AppSettings.Get("EXTSOFT2PATH");
            textBoxAdditionnalSoftware2Path.Text = appSettingsEXTSOFT2PATH;

            //Set AllSky software path
            var appSettingsASPS = ConfigurationManager.AppSettings.Get("ALL_SKY");
            textBoxASPSPath.Text = appSettingsASPS;

            //Set PlatSolve software path
            var appSettingsPSPW = ConfigurationManager.AppSettings.Get("PLATESOLVER");
            textBoxPSPWPath.Text = appSettingsPSPW;

            //Set ASTAP software path
            var appSettingsASTAP = ConfigurationManager.AppSettings.Get("ASTAP");
            textBoxASTAPPath.Text = appSettingsASTAP;

        }

        private void buttonVALIDATE_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the section here too, so the cached AppSettings match the file that is
            // about to be saved.
            ConfigurationManager.RefreshSection("appSettings");

            //Write in .config for PHD2
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer returns null for a key absent from the file, and setting Value then
            // throws NullReferenceException.
            config.AppSettings.Settings["PHD2"].Value = textBoxPHD2Path.Text;

            //Write in .config for additionnal software 1
            config.AppSettings.Settings["EXTSOFT1"].Value = textBoxAdditionnalSoftware1Name.Text;
            config.AppSettings.Settings["EXTSOFT1PATH"].Value = textBoxAdditionnalSoftware1Path.Text;

            //Write in .config for additionnal software 2
            config.AppSettings.Settings["EXTSOFT2"].Value = textBoxAdditionnalSoftware2Name.Text;
            config.AppSettings.Settings["EXTSOFT2PATH"].Value = textBoxAdditionnalSoftware2Path.Text;

            //Write in .config for AllSky software
            config.AppSettings.Settings["ALL_SKY"].Value = textBoxASPSPath.Text;

            //Write in .config for Platerolve software
            config.AppSettings.Settings["PLATESOLVER"].Value = textBoxPSPWPath.Text;

            //Write in .config for ASTAP software
            config.AppSettings.Settings["ASTAP"].Value = textBoxASTAPPath.Text;

            //Save in .config
            config.AppSettings.SectionInformation.ForceSave = true;
            // Writes the modified values to the executable's .config file on disk; the section is
            // written because ForceSave is set.
            config.Save(ConfigurationSaveMode.Modified);

            //Show message
            System.Windows.MessageBox.Show("Parameters saved");
        }

        private void SelectExePath(TextBox texbox)
        {
            // Stays empty if the dialog is cancelled, and the text box is then left unchanged.
            string sfilePath = "";
            // The text before the bar is the label shown in the dialog, and *.EXE is the file
            // pattern.
            string openFileDialogFilter = "Executable | *.EXE";

            // The Windows Forms dialog is used here, reached through the aliased usings above.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = openFileDialogFilter;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                sfilePath = openFileDialog.FileName;
                texbox.Text = sfilePath;
            }
        }

        /// <summary>
        /// Each browse button passes its own path box to the shared picker.
        /// </summary>
        private void buttonPHD2_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxPHD2Path);
        }

        private void buttonAdditionnalSoftware1_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxAdditionnalSoftware1Path);
        }

        private void buttonAdditionnalSoftware2_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxAdditionnalSoftware2Path);
        }

        private void buttonASPS_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxASPSPath);
        }

        private void buttonPSPW_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxPSPWPath);
        }

        private void buttonASTAP_Click(object sender, RoutedEventArgs e)
        {
            SelectExePath(textBoxASTAPPath);
        }

        /// <summary>
        /// Closing discards any edits not yet saved with Validate.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }
    }
}

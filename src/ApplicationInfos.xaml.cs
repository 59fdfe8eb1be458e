using System.Windows;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour ApplicationInfos.xaml
    /// </summary>
    public partial class ApplicationInfos : Window
    {
        /// <summary>
        /// About window: the program's name and version, as the FITS headers write it.
        /// </summary>
        public ApplicationInfos()
        {
            InitializeComponent();
        }
    }
}

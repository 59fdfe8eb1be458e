using System.Windows;
using System.Windows.Controls;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Logique d'interaction pour Template.xaml
    /// </summary>
    public partial class Template : Window
    {
        /// <summary>
        /// Empty window with no content or code of its own.
        /// </summary>
        public Template()
        {
            InitializeComponent();
        }
    }
}

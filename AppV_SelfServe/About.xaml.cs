/*
 * Fills the About window's title from the main window's Title and its version line from the
 * running assembly's version number.
 */
using System.Reflection;
using System.Windows;

namespace AppV_SelfServe
{
    /// <summary>
    /// Help/About: the product's title and version.
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            ProductTitle.Text = Application.Current.MainWindow.Title;
            ProductVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}

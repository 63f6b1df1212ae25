using System.Windows;

namespace AppV_SelfServe
{
    /// <summary>
    /// The self-service window's application: it opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}

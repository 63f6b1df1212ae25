/*
 * Shows one package-family item in a WPF window: the constructor binds the item to the Master
 * element and paints the right and bottom grids with the given background brush. Two click
 * handlers then open folder paths read from the item's msix sub-objects through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using AppV_SelfServe.Classes;


namespace AppV_SelfServe.DetailItem
{
    /// <summary>
    /// Interaction logic for MsixFamilyItemDetail.xaml
    /// </summary>
    public partial class MsixFamilyItemDetail : Window
    {
        private AllPkgFamilyDisplayItem _Item { get; set; }
        private Brush _Background { get; set; }
        private Brush _Border { get; set; }

        public MsixFamilyItemDetail(AllPkgFamilyDisplayItem item, Brush Background, Brush Border)
        {
            InitializeComponent();

            _Item = item;
            _Background = Background;
            _Border = Border;

            // The XAML bindings under Master resolve against this item. This must come after
            // InitializeComponent, because Master is only created there.
            Master.DataContext = _Item;
            Detail_GridRight.Background = _Background;
            DetailGridBottom.Background = _Background;

            this.Title = "Msix FamilyItem Detail: " + _Item.DisplayName;
        }

        private void Click_URILocation(object sender, RoutedEventArgs e)
        {
            // With UseShellExecute and the "open" verb, the shell opens the UNC folder path,
            // typically in a file explorer window, instead of starting it as an executable.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = _Item.uItem_msix.UNC_Folder,
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(psi);
        }

        private void Click_InstallLocation(object sender, RoutedEventArgs e)
        {
            // Opens the package's install location the same way the UNC folder is opened.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = _Item.cItem_msix.InstallLocation,
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(psi);
        }

    }
}

/*
 * Rebuilds the all-packages tree view from two name-sorted package collections: first the App-V
 * families, then the MSIX families. Each family gets a collapsed node, and each of its versions
 * gets a child node with an icon, two rows of label/value data and a tooltip. Each version's
 * colors come from DeterminePackageGridColors. Its text comes from the version's status flags, its
 * client and store items, the family's AD authorization flags and the configuration's R_UseAD
 * switch. After both passes the processing label is hidden and either the tree or the empty-list
 * label is shown; two further methods map connection-group and package buckets to fresh sets of
 * background, label and data brushes.
 */
using AppV_SelfServe.Classes;
using System;
using System.DirectoryServices.AccountManagement;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace AppV_SelfServe
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    #region rationalizing display lists for All Packages 

    /// <summary>
    /// Only reads M_AppVPkgsSortedByName and M_MsixPkgsSortedByName, so both must be filled before
    /// the call. Because it creates and attaches WPF controls, it has to run on the thread that
    /// owns the window.
    /// </summary>
    public void RationalizeDisplayByName()
    {
      // Clearing first means a re-run replaces the tree rather than appending a second copy of
      // every family node.
      this.AllDetectedPackages.Items.Clear();

      // These four spacings are shared by every label in both passes: the first pair for the two
      // data rows inside each version node, the second pair for the tooltip lines.
      Thickness LabelMargin = new Thickness(2, 0, 2, 0);
      Thickness LabelPadding = new Thickness(1, 0, 15, 0);
      Thickness ToolTipMargin = new Thickness(2, 2, 0, 0);
      Thickness ToolTipPadding = new Thickness(7, 0, 10, 2);

      // Declared outside the loops because the App-V pass and the MSIX pass both assign a new node
      // to it for each family.
      TreeViewItem item_family;

      //iterate through Sorted version of all packages
      foreach (AppVPkgFamily family in M_AppVPkgsSortedByName.PkgFamiles)
      {
        // One collapsed parent node per family; its versions become child nodes underneath, so the
        // user expands a family to see them.
        item_family = new TreeViewItem();
        // For a family named "Foo" holding three versions, the header reads "Foo   [ 3 versions
        // ]". A family with an empty version list still gets a node reading "[ 0 versions ]".
        item_family.Header = family.PkgName + "   [ " + family.PkgVersions.Count.ToString() + " versions ]";
        item_family.IsExpanded = false;

        //now iterate through the version list in this family
        foreach (AllPkgFamilyDisplayItem PkgVer in family.PkgVersions)
        {
          // for each package/version now make up the packet of info to display
          //Determine which buckets that are currently on this machine for this package/version
          MyGridColors AllPkgGridColors = DeterminePackageGridColors(family, PkgVer);

          // Each version node's header is a border holding a two-column grid: a fixed icon column
          // on the left and a data column on the right.
          TreeViewItem item_version = new TreeViewItem();

          // In the App-V pass the border takes both its edge brush and its fill from the bucket
          // colors, so the whole frame reflects the package's state.
          Border myBorder = new Border();
          myBorder.BorderBrush = AllPkgGridColors.BorderBrush;
          myBorder.BorderThickness = new Thickness(2);
          myBorder.Padding = new Thickness(2);
          myBorder.Margin = new Thickness(2);
          myBorder.Background = AllPkgGridColors.Background;

          //main grid containing all stuff
          Grid myGrid = new Grid();
          ColumnDefinition gridMainCol0 = new ColumnDefinition();
          // A width of 34 leaves one pixel on each side of the 32x32 icon set below.
          gridMainCol0.Width = new GridLength(34); //16x16 = ok at 190, 32x32 looks good at 200px
          myGrid.ColumnDefinitions.Add(gridMainCol0);
          ColumnDefinition gridMainCol1 = new ColumnDefinition();
          myGrid.ColumnDefinitions.Add(gridMainCol1);
          myGrid.Background = AllPkgGridColors.Background;

          // Create first and second columns of Grid. 
          Image myIcon = new Image();
          // Falls back to the family icon when this version carries no icon of its own.
          if (PkgVer.IconImageSource != null)
            myIcon.Source = PkgVer.IconImageSource;
          else
            myIcon.Source = family.IconImageSource;
          myIcon.Height = 32;
          myIcon.Width = 32;
          myIcon.HorizontalAlignment = HorizontalAlignment.Center;
          myIcon.VerticalAlignment = VerticalAlignment.Center;
          // Column 0 is the fixed 34-pixel column; the data panel goes in column 1, which takes
          // the remaining width.
          Grid.SetColumn(myIcon, 0);
          myGrid.Children.Add(myIcon);

          // Create the StackPanel to contain the 4 columns & rows of data
          StackPanel myStackPanel = new StackPanel();
          // The vertical panel stacks the two horizontal rows that fill the grid's second column.
          myStackPanel.Orientation = Orientation.Vertical;

          // populate grid row 1 of info-ready data
          StackPanel myStackPanelRow1 = new StackPanel();
          myStackPanelRow1.Orientation = Orientation.Horizontal;
          AddFormatedLabelData(myStackPanelRow1, "Version=", PkgVer.Version, LabelMargin, LabelPadding, AllPkgGridColors);
          // Which row holds Status depends on this test. With a client or store App-V item, row 1
          // shows PkgId and VersionId and Status moves to row 2. Without either item, row 1 shows
          // Status in their place, so Status appears once either way.
          if ((PkgVer.cItem_appv != null) || (PkgVer.uItem_appv != null))
          {
            AddFormatedLabelData(myStackPanelRow1, "PkgId=", PkgVer.PackageID, LabelMargin, LabelPadding, AllPkgGridColors);
            AddFormatedLabelData(myStackPanelRow1, "VersionId=", PkgVer.PackageVersionId, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          else
          {
            AddFormatedLabelData(myStackPanelRow1, "Status=",PkgVer.SuitableDisplayText, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          myStackPanel.Children.Add(myStackPanelRow1);

          // populate grid 2nd row of info-ready data
          StackPanel myStackPanelRow2 = new StackPanel();
          myStackPanelRow2.Orientation = Orientation.Horizontal;
          // Same test as row 1, so Status is added here only when row 1 used its space for the
          // ids.
          if ((PkgVer.cItem_appv != null) || (PkgVer.uItem_appv != null))
          {
            AddFormatedLabelData(myStackPanelRow2, "Status=", PkgVer.SuitableDisplayText, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          AddFormatedLabelData(myStackPanelRow2, "AtClient=", PkgVer.isAtClient.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);
          // Builds the Published text from two flags. Neither flag gives "No"; machine only gives
          // "To Machine " with a trailing space; user only gives "To User". Both give "To Machine
          // & User", with two spaces because " & User" is appended after the trailing space.
          String Published = "No";
          if (PkgVer.isPublishedGlobally)
            Published = "To Machine ";
          if (PkgVer.isPublishedToThisUser)
          {
            // A length above 2 separates "To Machine " (11 characters) from the starting "No" (2
            // characters), so this branch means the machine flag was already set.
            if (Published.Length > 2)
              Published += " & User";
            else
              Published = "To User";
          }
          AddFormatedLabelData(myStackPanelRow2, "Published=", Published, LabelMargin, LabelPadding, AllPkgGridColors);
          AddFormatedLabelData(myStackPanelRow2, "AtStore=", PkgVer.isInPackageStore.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);

          // With AD mode off, every version shows "Not Applicable". With it on, the text depends
          // only on family-level flags, so all versions in one family show the same AD value.
          if (M_Configuration.R_UseAD)
          {
            if (!family.IsAuthorized)
            {
              // DidAdGroupExist is consulted only when not authorized. It separates a group that
              // exists without the user's membership from no group at all.
              if (family.DidAdGroupExist)
                AddFormatedLabelData(myStackPanelRow2, "AtAD=", "Yes but not in membership", LabelMargin, LabelPadding, AllPkgGridColors);
              else
                AddFormatedLabelData(myStackPanelRow2, "AtAD=", "No", LabelMargin, LabelPadding, AllPkgGridColors);
            }
            else
            {
              String AuthorizationVia;
              // Machine-only and both-accounts are tested explicitly. Every other authorized case,
              // including one with neither the machine nor the user flag set, reads as authorized
              // via the user account.
              if ((family.IsAuthorizedAsMachine) && (!family.IsAuthorizedAsUser))
                AuthorizationVia = "Yes, via Machine account";
              else if ((family.IsAuthorizedAsMachine) && (family.IsAuthorizedAsUser))
                AuthorizationVia = "Yes, via Machine AND User accounts";
              else
                AuthorizationVia = "Yes, via User account";
              AddFormatedLabelData(myStackPanelRow2, "AD Group:", AuthorizationVia, LabelMargin, LabelPadding, AllPkgGridColors);
            }
          }
          else
          {
            AddFormatedLabelData(myStackPanelRow2, "AtAD=", "Not Applicable", LabelMargin, LabelPadding, AllPkgGridColors);
          }
          // The flag is shown through bool.ToString, so the row reads "True" or "False"; AtClient
          // and AtStore above are shown the same way.
          AddFormatedLabelData(myStackPanelRow2, "UpdateAvailable=", PkgVer.isNewerVersionAvailable.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);

          myStackPanel.Children.Add(myStackPanelRow2);

          // put all of this in the second column of the grid
          Grid.SetColumn(myStackPanel, 1);
          // The grid now has exactly two children: the icon in column 0 and the stacked rows in
          // column 1.
          myGrid.Children.Add(myStackPanel);

          // Add Grid with veritcal StackPanel to Border and then make that a TreeView item
          myBorder.Child = myGrid;
          // The bordered grid becomes the node's header, so the tree shows the whole formatted
          // block instead of plain text.
          item_version.Header = myBorder;

          //Now for the tool tips assuming we need this for all packages,dont need this on the candidate item list!
          Border myToolTipBorder = new Border();
          //tooltip colors
          MyGridColors ToolTipGroupColors = new MyGridColors()
          {
            Background = new System.Windows.Media.SolidColorBrush(Colors.White),
            ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black),
            ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.MidnightBlue)
          };
          // Group colors draw normal facts with MidnightBlue data text, and warning colors draw
          // problems with Maroon data text. Both keep a white background and black labels, and
          // both sets are built afresh for every version.
          MyGridColors ToolTipWarningColors = new MyGridColors()
          {
            Background = new System.Windows.Media.SolidColorBrush(Colors.White),
            ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black),
            ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.Maroon)
          };
          // The tooltip gets its own black, rounded border, so it does not take on the bucket
          // colors of the node it belongs to.
          myToolTipBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(Colors.Black);
          myToolTipBorder.BorderThickness = new Thickness(1);
          myToolTipBorder.CornerRadius = new CornerRadius(4);
          myToolTipBorder.Padding = new Thickness(2);

          // Tooltip lines follow a fixed order: status, reason unavailable, publishing, source and
          // AD group. For source, a store copy takes precedence over the client cache; for
          // example, folder X:\Pkgs and file App.appv give X:\Pkgs\App.appv. With neither store
          // nor client copy, the line reads "Missing From Content Store" in warning colors.
          StackPanel ToolTipStackPanel = new StackPanel();
          ToolTipStackPanel.Orientation = Orientation.Vertical;
          // Reason Unavailable is added for every version, whatever its value, and always in
          // warning colors.
          AddFormatedLabelData(ToolTipStackPanel, "Status:", PkgVer.SuitableDisplayText, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          AddFormatedLabelData(ToolTipStackPanel, "Reason Unavailable:", PkgVer.ReasonUnavailable, ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
          // The detail lines below read cItem_appv, so this branch relies on the client item being
          // set whenever the version counts as published to the machine or to this user.
          if (PkgVer.isPublishedGloballyOrToThisUser)
          {
            // Both flags give the combined line and the global flag alone gives the machine line;
            // any other published case is reported as published to the user.
            if ((PkgVer.cItem_appv.IsPublishedGlobally) && (PkgVer.cItem_appv.IsPublishedToUser))
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the machine and user", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            else if (PkgVer.cItem_appv.IsPublishedGlobally)
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the machine (global)", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            else
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the user", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          }
          else
            AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Not Published to user or machine", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);

          //if present in store display sourec path on store
          if (PkgVer.isInPackageStore)
            AddFormatedLabelData(ToolTipStackPanel, "Source:", PkgVer.uItem_appv.UNC_Folder + "\\" + PkgVer.uItem_appv.AppV_Filename, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          else if (PkgVer.isAtClient) //if in cache since not in store, report cache original source
            AddFormatedLabelData(ToolTipStackPanel, "OriginalSource:", PkgVer.cItem_appv.UNCPath, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          else //not in either caache of store, this package is missing from content store!
            AddFormatedLabelData(ToolTipStackPanel, "Source:", "Missing From Content Store", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);

          //display package's Authorization info
          if (M_Configuration.R_UseAD)
          {
            // Repeats the row-2 decision but names the family, as in "Foo exists but not in
            // membership" or "Foo does not exist", in warning colors.
            if (!family.IsAuthorized)
            {
              if (family.DidAdGroupExist)
                AddFormatedLabelData(ToolTipStackPanel, "AD Group:", family.PkgName + " exists but not in membership", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
              else
                AddFormatedLabelData(ToolTipStackPanel, "AD Group:", family.PkgName + " does not exist", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
            }
            else //authorized, so where/how is the user authorized?
            {
              // Only the machine-only case adds a comma, giving "Foo, via Machine account" next to
              // "Foo via User account" and "Foo via Machine AND User accounts".
              String AuthorizationInfo = family.PkgName;
              if ((family.IsAuthorizedAsMachine) && (!family.IsAuthorizedAsUser))
                AuthorizationInfo += ", via Machine account";
              else if ((family.IsAuthorizedAsMachine) && (family.IsAuthorizedAsUser))
                AuthorizationInfo += " via Machine AND User accounts";
              else
                AuthorizationInfo += " via User account";
              AddFormatedLabelData(ToolTipStackPanel, "AD Group:", AuthorizationInfo, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            }
          }
          else
          {
            // This line uses group colors, so a disabled AD mode is not drawn in the warning
            // color.
            AddFormatedLabelData(ToolTipStackPanel, "AD Group:", "AD Authorization mode is disabled in the configuration", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          }

          myToolTipBorder.Child = ToolTipStackPanel;
          // Assigning the border as ToolTip makes WPF show the whole stacked panel when the
          // pointer rests on the version node.
          item_version.ToolTip = myToolTipBorder;

          // add versions to root
          item_family.Items.Add(item_version);
        } // end of iteration of a version list

        // add family to root item
        this.AllDetectedPackages.Items.Add(item_family);
      }   // end of iteration of all packages

      // now lets add all the Msix items, one family at a time, and all versions in each family... this is a copy of above
      foreach (MsixPkgFamily family in M_MsixPkgsSortedByName.PkgFamiles)
      {
        // The MSIX pass repeats the App-V pass for each MSIX family, with the differences noted
        // below. Its family nodes are added after every App-V family, so MSIX families always list
        // last.
        item_family = new TreeViewItem();
        item_family.Header = family.PkgName + "   [ " + family.PkgVersions.Count.ToString() + " versions ]";
        item_family.IsExpanded = false;

        //now iterate through the version list in this family
        foreach (AllPkgFamilyDisplayItem PkgVer in family.PkgVersions)
        {
          // The bucket colors are looked up as in the App-V pass, but here only the grid and the
          // labels use them.
          MyGridColors AllPkgGridColors = DeterminePackageGridColors(family, PkgVer);

          TreeViewItem item_version = new TreeViewItem();

          Border myBorder = new Border();
          // Unlike the App-V pass, the border has a fixed dark gray edge and no background, so the
          // bucket colors show only through the grid's fill.
          myBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(Colors.DarkGray);
          myBorder.BorderThickness = new Thickness(2);
          myBorder.Padding = new Thickness(2);
          myBorder.Margin = new Thickness(2);

          //main grid containing all stuff
          Grid myGrid = new Grid();
          ColumnDefinition gridMainCol0 = new ColumnDefinition();
          gridMainCol0.Width = new GridLength(34); //16x16 = ok at 190, 32x32 looks good at 200px
          myGrid.ColumnDefinitions.Add(gridMainCol0);
          ColumnDefinition gridMainCol1 = new ColumnDefinition();
          myGrid.ColumnDefinitions.Add(gridMainCol1);
          // The grid background is the only place in this pass where the bucket's background color
          // is drawn.
          myGrid.Background = AllPkgGridColors.Background;

          // Create first and second columns of Grid. 
          Image myIcon = new Image();
          if (PkgVer.IconImageSource != null)
            myIcon.Source = PkgVer.IconImageSource;
          else
            myIcon.Source = family.IconImageSource;
          myIcon.Height = 32;
          myIcon.Width = 32;
          myIcon.HorizontalAlignment = HorizontalAlignment.Center;
          myIcon.VerticalAlignment = VerticalAlignment.Center;
          Grid.SetColumn(myIcon, 0);
          myGrid.Children.Add(myIcon);

          // Create the StackPanel to contain the 4 columns & rows of data
          StackPanel myStackPanel = new StackPanel();
          myStackPanel.Orientation = Orientation.Vertical;

          // populate grid row 1 of info-ready data
          StackPanel myStackPanelRow1 = new StackPanel();
          myStackPanelRow1.Orientation = Orientation.Horizontal;
          AddFormatedLabelData(myStackPanelRow1, "Version=", PkgVer.Version, LabelMargin, LabelPadding, AllPkgGridColors);
          // Status placement uses the same App-V item test as the first pass. The ids appear only
          // when cItem_appv or uItem_appv is set; otherwise row 1 shows Status.
          if ((PkgVer.cItem_appv != null) || (PkgVer.uItem_appv != null))
          {
            AddFormatedLabelData(myStackPanelRow1, "PkgId=", PkgVer.PackageID, LabelMargin, LabelPadding, AllPkgGridColors);
            AddFormatedLabelData(myStackPanelRow1, "VersionId=", PkgVer.PackageVersionId, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          else
          {
            AddFormatedLabelData(myStackPanelRow1, "Status=", PkgVer.SuitableDisplayText, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          myStackPanel.Children.Add(myStackPanelRow1);

          // populate grid 2nd row of info-ready data
          StackPanel myStackPanelRow2 = new StackPanel();
          myStackPanelRow2.Orientation = Orientation.Horizontal;
          // Matches the row-1 test, which keeps Status to a single row.
          if ((PkgVer.cItem_appv != null) || (PkgVer.uItem_appv != null))
          {
            AddFormatedLabelData(myStackPanelRow2, "Status=", PkgVer.SuitableDisplayText, LabelMargin, LabelPadding, AllPkgGridColors);
          }
          AddFormatedLabelData(myStackPanelRow2, "AtClient=",PkgVer.isAtClient.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);
          // The Published text is built exactly as in the App-V pass; for example, both flags give
          // "To Machine  & User".
          String Published = "No";
          if (PkgVer.isPublishedGlobally)
            Published = "To Machine ";
          if (PkgVer.isPublishedToThisUser)
          {
            if (Published.Length > 2)
              Published += " & User";
            else
              Published = "To User";
          }
          AddFormatedLabelData(myStackPanelRow2, "Published=", Published, LabelMargin, LabelPadding, AllPkgGridColors);
          AddFormatedLabelData(myStackPanelRow2, "AtStore=", PkgVer.isInPackageStore.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);
          // The AD text here comes from the MSIX family's flags, with the same wording and
          // branching as in the App-V pass.
          if (M_Configuration.R_UseAD)
          {
            if (!family.IsAuthorized)
            {
              if (family.DidAdGroupExist)
                AddFormatedLabelData(myStackPanelRow2, "AtAD=", "Yes but not in membership", LabelMargin, LabelPadding, AllPkgGridColors);
              else
                AddFormatedLabelData(myStackPanelRow2, "AtAD=", "No", LabelMargin, LabelPadding, AllPkgGridColors);
            }
            else
            {
              String AuthorizationVia;
              if ((family.IsAuthorizedAsMachine) && (!family.IsAuthorizedAsUser))
                AuthorizationVia = "Yes, via Machine account";
              else if ((family.IsAuthorizedAsMachine) && (family.IsAuthorizedAsUser))
                AuthorizationVia = "Yes, via Machine AND User accounts";
              else
                AuthorizationVia = "Yes, via User account";
              AddFormatedLabelData(myStackPanelRow2, "AD Group:", AuthorizationVia, LabelMargin, LabelPadding, AllPkgGridColors);
            }
          }
          else
          {
            AddFormatedLabelData(myStackPanelRow2, "AtAD=", "Not Applicable", LabelMargin, LabelPadding, AllPkgGridColors);
          }
          AddFormatedLabelData(myStackPanelRow2, "UpdateAvailable=", PkgVer.isNewerVersionAvailable.ToString(), LabelMargin, LabelPadding, AllPkgGridColors);

          myStackPanel.Children.Add(myStackPanelRow2);

          // put all of this in the second column of the grid
          Grid.SetColumn(myStackPanel, 1);
          myGrid.Children.Add(myStackPanel);

          // Add Grid with veritcal StackPanel to Border and then make that a TreeView item
          myBorder.Child = myGrid;
          item_version.Header = myBorder;

          //Now for the tool tips assuming we need this for all packages,dont need this on the candidate item list!
          Border myToolTipBorder = new Border();
          //tooltip colors
          MyGridColors ToolTipGroupColors = new MyGridColors()
          {
            Background = new System.Windows.Media.SolidColorBrush(Colors.White),
            ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black),
            ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.MidnightBlue)
          };
          MyGridColors ToolTipWarningColors = new MyGridColors()
          {
            Background = new System.Windows.Media.SolidColorBrush(Colors.White),
            ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black),
            ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.Maroon)
          };
          myToolTipBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(Colors.Black);
          myToolTipBorder.BorderThickness = new Thickness(1);
          myToolTipBorder.CornerRadius = new CornerRadius(4);
          myToolTipBorder.Padding = new Thickness(2);

          // The source line reads uItem_msix.UNC_Folder and Msix_Filename for a store copy, and
          // cItem_msix.UNCPath for a client copy, in the same order of precedence as in the App-V
          // pass.
          StackPanel ToolTipStackPanel = new StackPanel();
          ToolTipStackPanel.Orientation = Orientation.Vertical;
          AddFormatedLabelData(ToolTipStackPanel, "Status:", PkgVer.SuitableDisplayText, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          AddFormatedLabelData(ToolTipStackPanel, "Reason Unavailable:", PkgVer.ReasonUnavailable, ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
          // Reads cItem_msix instead of cItem_appv, so this branch relies on the MSIX client item
          // being set whenever the version counts as published.
          if (PkgVer.isPublishedGloballyOrToThisUser)
          {
            if ((PkgVer.cItem_msix.IsPublishedGlobally) && (PkgVer.cItem_msix.IsPublishedToUser))
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the machine and user", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            else if (PkgVer.cItem_msix.IsPublishedGlobally)
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the machine (global)", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            else
              AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Published to the user", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          }
          else
            AddFormatedLabelData(ToolTipStackPanel, "Publishing:", "Not Published to user or machine", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);

          //if present in store display sourec path on store
          if (PkgVer.isInPackageStore)
            AddFormatedLabelData(ToolTipStackPanel, "Source:", PkgVer.uItem_msix.UNC_Folder + "\\" + PkgVer.uItem_msix.Msix_Filename, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          else if (PkgVer.isAtClient) //if in cache since not in store, report cache original source
            AddFormatedLabelData(ToolTipStackPanel, "OriginalSource:", PkgVer.cItem_msix.UNCPath, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          else //not in either caache of store, this package is missing from content store!
            AddFormatedLabelData(ToolTipStackPanel, "Source:", "Missing From Content Store", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);

          //display package's Authorization info
          if (M_Configuration.R_UseAD)
          {
            // The tooltip AD text follows the App-V wording, including the comma that appears only
            // in the machine-only case.
            if (!family.IsAuthorized)
            {
              if (family.DidAdGroupExist)
                AddFormatedLabelData(ToolTipStackPanel, "AD Group:", family.PkgName + " exists but not in membership", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
              else
                AddFormatedLabelData(ToolTipStackPanel, "AD Group:", family.PkgName + " does not exist", ToolTipMargin, ToolTipPadding, ToolTipWarningColors);
            }
            else //authorized, so where/how is the user authorized?
            {
              String AuthorizationInfo = family.PkgName;
              if ((family.IsAuthorizedAsMachine) && (!family.IsAuthorizedAsUser))
                AuthorizationInfo += ", via Machine account";
              else if ((family.IsAuthorizedAsMachine) && (family.IsAuthorizedAsUser))
                AuthorizationInfo += " via Machine AND User accounts";
              else
                AuthorizationInfo += " via User account";
              AddFormatedLabelData(ToolTipStackPanel, "AD Group:", AuthorizationInfo, ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
            }
          }
          else
          {
            // As in the App-V pass, a disabled AD mode is reported in group colors rather than
            // warning colors.
            AddFormatedLabelData(ToolTipStackPanel, "AD Group:", "AD Authorization mode is disabled in the configuration", ToolTipMargin, ToolTipPadding, ToolTipGroupColors);
          }

          myToolTipBorder.Child = ToolTipStackPanel;
          item_version.ToolTip = myToolTipBorder;

          // add versions to root
          item_family.Items.Add(item_version);
        } // end of iteration of a version list

        // add family to root item
        this.AllDetectedPackages.Items.Add(item_family);
      }   // end of iteration of all Msix companion packages
      
      // Refresh redraws the tree once after all the nodes are added, before it is made visible.
      AllDetectedPackages.Items.Refresh();
      // now we can hide the message and display the list
      this.G_AllDetectedLabelProcessing.Visibility = Visibility.Collapsed;
      // Counts only top-level family nodes from both passes. Zero means both sorted collections
      // held no families, and the empty-list label is shown instead of the tree.
      if (AllDetectedPackages.Items.Count > 0)
      {
        this.AllDetectedPackages.Visibility = Visibility.Visible;
      }
      else
      {
        this.G_AllDetectedLabelNone.Visibility = Visibility.Visible;
      }
    }  // end of RationalizeDisplayByName function

    /// <summary>
    /// Maps the member's connection-group bucket to a new set of background, label and data
    /// brushes; BorderBrush is left unset. For example, Current gives black labels and dark green
    /// data on light green.
    /// </summary>
    public MyGridColors DetermineCGGridColors(ConnectionGroupFamilyMember cgmember)
    {
      MyGridColors NewGridColors = new MyGridColors();
      switch (cgmember.GroupMemberBucket)
      {
        case ConnGroupBuckets.Current:
          //set up display item styling
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.LightGreen);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.DarkGreen);
          break;
        // Available and Current share the package mapping's colors for the same bucket names.
        case ConnGroupBuckets.Available:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.LightBlue);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.MidnightBlue);
          break;
        // Unauthorized pairs a maroon background with white labels and light green data, matching
        // the package mapping's Unauthorized colors.
        case ConnGroupBuckets.Unauthorized:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Maroon);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.LightGreen);
          break;
        // Unavailable uses the same gray-and-white set as Obsolete and the default case, so these
        // states look identical in a connection-group display.
        case ConnGroupBuckets.Unavailable:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Gray);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.White);
          break;
        // Upgrade keeps the Available light blue background but draws data in the RGB 248,248,144
        // color, which the package mapping uses as a background instead.
        case ConnGroupBuckets.Upgrade:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.LightBlue);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Color.FromRgb(248, 248, 144));
          break;
        case ConnGroupBuckets.Obsolete:
        // Obsolete and any bucket value not listed above both fall through to gray with white
        // text.
        default:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Gray);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.White);
          break;
      }
      // Each call returns new brush objects, so changing one result's brushes does not affect
      // another's.
      return NewGridColors;
    }

    /// <summary>
    /// Maps a package family bucket to a new brush set; BorderBrush is not set here. Unlike the
    /// connection-group mapping, Unavailable is black with red data, and Upgrade uses RGB
    /// 248,248,144 as its background.
    /// </summary>
    public MyGridColors DeterminePackageGridColors(FamilyBuckets FamilyBucket )
    {
      MyGridColors NewGridColors = new MyGridColors();
      switch (FamilyBucket)
      {
        case FamilyBuckets.Available:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.LightBlue);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.MidnightBlue);
          break;
        case FamilyBuckets.Current:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.LightGreen);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.DarkGreen);
          break;
        // Obsolete is the only gray bucket here, because Unavailable has its own black scheme.
        case FamilyBuckets.Obsolete:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Gray);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.White);
          break;
        case FamilyBuckets.Unauthorized:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Maroon);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.LightGreen);
          break;
        case FamilyBuckets.Unavailable:
          // A black background with red data sets unavailable packages apart from the gray
          // obsolete ones.
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.Red);
          break;
        case FamilyBuckets.Upgrade:
          // Upgrade is the one bucket with a custom RGB background; its labels stay black and its
          // data MidnightBlue, as for Available.
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Color.FromRgb(248, 248, 144));
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.Black);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.MidnightBlue);
          break;
        // Brown marks any value outside the six listed buckets, so an unmapped bucket looks
        // different from every mapped one.
        default:
          NewGridColors.Background = new System.Windows.Media.SolidColorBrush(Colors.Brown);
          NewGridColors.ForegroundLabel = new System.Windows.Media.SolidColorBrush(Colors.White);
          NewGridColors.ForegroundData = new System.Windows.Media.SolidColorBrush(Colors.White);
          break;
      }
      return NewGridColors;
    }

    #endregion
  }
}

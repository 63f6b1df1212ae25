/*
 * Handles the main window's menu and context-menu actions, and writes the application's diagnostic
 * messages to the Windows event log. The remove and unpublish handlers find the selected row
 * through the context menu's placement target. They branch on whether that row holds an App-V or
 * an MSIX client item, and call RunAPass after a request is sent. The show/hide toggles update
 * M_Configuration flags and section sizing and then call UpdateComponentHeights, while the three
 * view items act as a mutually exclusive set that swaps which grid is visible. DumpToEventlog is
 * static and filters by level, setting up the event source on first use through
 * InitializeEventLogs and the shared EventLogCreationState flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using AppV_SelfServe.Classes;
using AppV_SelfServe.DetailItem;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;


namespace AppV_SelfServe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entry point for the machine-wide remove item: it forwards to the shared remove handler
        /// with AsGlobal set to true.
        /// </summary>
        private void CurrentMi_RemoveM_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            CurrentMi_Remove_MouseDoubleClick_1(sender, e, true);
        }

        /// <summary>
        /// Shared remove logic. AsGlobal is passed unchanged to every App-V or MSIX call, so one
        /// method serves both the per-user and the global scope.
        /// </summary>
        private void CurrentMi_Remove_MouseDoubleClick_1(object sender, RoutedEventArgs e, bool AsGlobal)
        {
            try
            {
                // Walks from the clicked MenuItem to its ContextMenu and then to the ListView it
                // was opened on, and takes that list's selected row. If the sender is not laid out
                // this way, or nothing is selected, the cast or a later member access throws and
                // the catch below logs it at level 1.
                AllPkgFamilyDisplayItem selected = (AllPkgFamilyDisplayItem)((ListView)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItem;

                // A row with an App-V client item takes the App-V path, and every other row is
                // treated as MSIX, so App-V wins when both are set.
                if (selected.cItem_appv != null)
                {
                    // Every connection group that GetCGsforPkg returns for this package version is
                    // disabled first, so no enabled group still depends on the package when the
                    // removal request is issued.
                    List<ClientConnGroup_AppV> fcg = GetCGsforPkg(selected.PackageID,
                        selected.PackageVersionId, AsGlobal);

                    foreach (ClientConnGroup_AppV cg in fcg)
                    {
                        MainWindow.DumpToEventlog(3, "Request to disable dependent connection group " + cg.DisplayName + " VersionId=" + cg.VersionId);
                        this.DisableAppVConnGroup(cg.AppConnectionGroupId, cg.VersionId, AsGlobal);
                    }

                    MainWindow.DumpToEventlog(3, "Request to remove package (version)" + selected.DisplayName + ": " + selected.PackageID + " " + selected.PackageVersionId);
                    RemovePackage_AppV(selected.PackageID, selected.PackageVersionId, AsGlobal);
                    // Runs only after a request was actually sent, so the "unable to locate"
                    // branch below does not trigger a pass.
                    this.RunAPass();
                }
                else
                {
                    // Both lookups match on the display name only, not on package identity.
                    PkgItemUNC_Msix puc = this.FindNewest_UncItemByName_Msix(selected.DisplayName);
                    List<PkgItem_Msix> pc = this.FindClientItemsbyName_Msix(selected.DisplayName);
                    // When a newest UNC item exists, only the selected row's own client full name
                    // is uninstalled, and it may be null through the ?. operator. Otherwise every
                    // client item with the same display name is uninstalled, one request each,
                    // followed by a single RunAPass.
                    if (puc != null)
                    {
                        MainWindow.DumpToEventlog(3, "Request to uninstall package " + selected.DisplayName);
                        UninstallPackage_Msix(selected.cItem_msix?.PackageFullName, AsGlobal);
                        this.RunAPass();
                    }
                    else if (pc != null && pc.Count > 0)
                    {
                        foreach (PkgItem_Msix p in pc)
                        {
                            MainWindow.DumpToEventlog(3, "Request to uninstall package " + selected.DisplayName);
                            UninstallPackage_Msix(p.PackageFullName, AsGlobal);
                        }
                        this.RunAPass();
                    }
                    else
                    {
                        // Level 1 is logged as an Error entry whenever the configured log level is
                        // at least 1.
                        MainWindow.DumpToEventlog(1, "Request to remove package: unable to locate???");
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception from the casts, lookups or package calls ends here, so a failed
                // request only leaves a log entry and the window keeps running.
                MainWindow.DumpToEventlog(1, "Error requesting package removal: " + exc.Message);
            }
        }

        /// <summary>
        /// Per-user unpublish entry: forwards with AsGlobal false.
        /// </summary>
        private void CurrentMi_UnpublishU_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            CurrentMi_Unpublish_MouseDoubleClick_1(sender, e, false);
        }

        /// <summary>
        /// Machine-wide unpublish entry: forwards with AsGlobal true.
        /// </summary>
        private void CurrentMi_UnpublishM_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            CurrentMi_Unpublish_MouseDoubleClick_1(sender, e, true);
        }

        /// <summary>
        /// Follows the same structure as the remove handler: dependent connection groups are
        /// disabled first, then the App-V package is unpublished instead of removed. The MSIX
        /// branch is identical, because MSIX packages are uninstalled in both cases.
        /// </summary>
        private void CurrentMi_Unpublish_MouseDoubleClick_1(object sender, RoutedEventArgs e, bool AsGlobal)
        {
            try
            {
                AllPkgFamilyDisplayItem selected = (AllPkgFamilyDisplayItem)((ListView)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItem;

                if (selected.cItem_appv != null)
                {
                    List<ClientConnGroup_AppV> fcg = GetCGsforPkg(selected.PackageID, selected.PackageVersionId,
                        AsGlobal);

                    foreach (ClientConnGroup_AppV cg in fcg)
                    {
                        MainWindow.DumpToEventlog(3, "Request to disable dependent connection group " + cg.DisplayName + " VersionId=" + cg.VersionId);
                        this.DisableAppVConnGroup(cg.AppConnectionGroupId, cg.VersionId, AsGlobal);
                    }
                    MainWindow.DumpToEventlog(3, "Request to remove package (version)" + selected.DisplayName + ": " + selected.PackageID + " " + selected.PackageVersionId);
                    // Follows the connection-group loop above for the same reason, so no enabled
                    // group still references the package version when it is unpublished.
                    this.UnpublishPackage_AppV(selected.PackageID, selected.PackageVersionId, AsGlobal);
                    this.RunAPass();
                }
                else
                {
                    PkgItemUNC_Msix puc = this.FindNewest_UncItemByName_Msix(selected.DisplayName);
                    List<PkgItem_Msix> pc = this.FindClientItemsbyName_Msix(selected.DisplayName);
                    if (puc != null)
                    {
                        MainWindow.DumpToEventlog(3, "Request to uninstall package " + selected.DisplayName);
                        UninstallPackage_Msix(selected.cItem_msix?.PackageFullName, AsGlobal);
                        this.RunAPass();
                    }
                    else if (pc != null && pc.Count > 0)
                    {
                        foreach (PkgItem_Msix p in pc)
                        {
                            MainWindow.DumpToEventlog(3, "Request to uninstall package " + selected.DisplayName);
                            UninstallPackage_Msix(p.PackageFullName, AsGlobal);
                        }
                        this.RunAPass();
                    }
                    else
                    {
                        MainWindow.DumpToEventlog(1, "Request to remove package: unable to locate???");
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.DumpToEventlog(1, "Error requesting package removal: " + exc.Message);
            }
        }

        /// <summary>
        /// One-time setup of the event source eSource2 in log eLog, guarded by the static
        /// EventLogCreationState flag that DumpToEventlog also reads.
        /// </summary>
        public static void InitializeEventLogs()
        {
            try
            {

                if (!EventLogCreationState)
                {
                    // The creation data is kept in the static mySourceData2, so its Source is the
                    // name that the existence check and the creation call both use.
                    mySourceData2 = new System.Diagnostics.EventSourceCreationData(eSource2, eLog);
                    try
                    {
                        // The outcome is first reported under the "Application" source name,
                        // because the app's own source may not exist yet. Checking for or creating
                        // a source commonly needs elevated rights, so failures are expected for
                        // ordinary users.
                        if (!System.Diagnostics.EventLog.SourceExists(mySourceData2.Source))
                        {
                            System.Diagnostics.EventLog.WriteEntry("Application", "AppVSelfServe Event Source " + eSource2 + " does not exist, create it.");
                            System.Diagnostics.EventLog.CreateEventSource(mySourceData2);
                        }
                        else
                        {
                            System.Diagnostics.EventLog.WriteEntry("Application", "AppVSelfServe Event Source " + eSource2 + " exists.");
                        }
                    }
                    catch
                    {
                        // Intentionally left blank
                    }
                    // The flag is set even if the inner check or creation failed, so a failed
                    // setup is never retried in this process and later writes simply fail silently
                    // inside DumpToEventlog.
                    EventLogCreationState = true;
                }
            }
            catch (Exception exc)
            {
                // Reached only if the creation data or the flag update throws, since the inner
                // catch swallows failures from the source check and creation.
                System.Diagnostics.EventLog.WriteEntry("Application", "CREATE EVENTLOG ERROR: " + exc.Message, System.Diagnostics.EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Central logging call. Lower DebugLevel values are more severe, and a message is written
        /// only when its level is at or below M_Configuration.R_EventLogLevel, so with a configured
        /// level of 2, calls at level 3 are dropped and calls at levels 1 and 2 are written.
        /// </summary>
        public static void DumpToEventlog(int DebugLevel, String msg)
        {
            // cheap hack, EventLog did not allow the same message to be written in a row.
            if (DebugLevel > 9)
            { msg = msg + " "; }
            // M_Configuration must already be set, and this check sits outside the try: if
            // M_Configuration is null the NullReferenceException reaches the caller.
            if (DebugLevel <= M_Configuration.R_EventLogLevel)
            {
                try
                {
                    // Lazy setup on first write, so callers need no separate initialization step.
                    if (!EventLogCreationState)
                    {
                        InitializeEventLogs();
                        EventLogCreationState = true;
                    }

                    // Levels 1 and below become Error entries and everything else Information. The
                    // level itself is also used as the event ID, so entries can be filtered by
                    // level in the viewer.
                    if (DebugLevel <= 1)
                    {
                        // Write failures, such as a missing or inaccessible source, are swallowed
                        // below, so logging never throws into the caller.
                        System.Diagnostics.EventLog.WriteEntry(eSource2, msg, System.Diagnostics.EventLogEntryType.Error, DebugLevel);
                    }
                    else
                    {
                        System.Diagnostics.EventLog.WriteEntry(eSource2, msg, System.Diagnostics.EventLogEntryType.Information, DebugLevel);
                    }
                }
                catch (Exception)
                {
                    // intentionally left blank.
                }
            }
        }

        /// <summary>
        /// Opens the About window modally, blocking the main window until it is closed.
        /// </summary>
        private void Menu_About(object sender, RoutedEventArgs e)
        {
            About am = new About();
            am.ShowDialog();
        }

        /// <summary>
        /// Opens Settings modally, and nothing here reloads configuration when it closes; the
        /// Refresh menu does that.
        /// </summary>
        private void Menu_Settings(object sender, RoutedEventArgs e)
        {
            Settings sm = new Settings();
            sm.ShowDialog();
        }
        
        /// <summary>
        /// Turns on the unauthorized section. Each element is null-checked, so the handler does
        /// nothing harmful if it runs before the named elements exist.
        /// </summary>
        private void Unauthorized_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiShowUnauthorized != null && MiShowUnauthorized.IsChecked)
                {
                    // Acts only on a real change from false to true, so repeated Checked events do
                    // not redo the layout.
                    if (M_Configuration != null && M_Configuration.R_ShowUnauthorized == false)
                    {
                        M_Configuration.R_ShowUnauthorized = true;
                        // With no unauthorized packages, the "none" label is shown and the section
                        // is minimized; with one or more, the label is hidden and the section is
                        // expanded.
                        if (M_fUnauthorizedPackages.Count == 0)
                        {
                            if (G_UnauthorizedLabelNone != null)
                            {
                                G_UnauthorizedLabelNone.Visibility = Visibility.Visible;
                            }
                            if (Sz_Unauthorized != null)
                            {
                                Sz_Unauthorized.is_minimized = true;
                            }
                        }
                        else
                        {
                            if (G_UnauthorizedLabelNone != null)
                            {
                                G_UnauthorizedLabelNone.Visibility = Visibility.Collapsed;
                            }
                            if (Sz_Unauthorized != null)
                            {
                                Sz_Unauthorized.is_minimized = false;
                            }
                        }

                        // Recomputes section sizes after the minimized state changes, so the
                        // layout reflects the new flag.
                        UpdateComponentHeights();

                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Reverses the check handler: clears the flag, hides the list, minimizes its section and
        /// resizes, but only if the flag was true.
        /// </summary>
        private void Unauthorized_UnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiShowUnauthorized != null && !MiShowUnauthorized.IsChecked)
                {
                    if (M_Configuration != null && M_Configuration.R_ShowUnauthorized == true)
                    {
                        M_Configuration.R_ShowUnauthorized = false;
                        // Only the list's visibility is changed here; the "none" label is left as
                        // it is.
                        if (UnauthorizedPackages != null)
                        {
                            UnauthorizedPackages.Visibility = Visibility.Collapsed;
                        }
                        if (Sz_Unauthorized != null)
                        {
                            Sz_Unauthorized.is_minimized = true;
                        }
                        UpdateComponentHeights();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works like the unauthorized toggle but for the unavailable section, without null checks:
        /// a missing element or configuration throws and the empty catch ends the handler silently.
        /// </summary>
        private void Unavailable_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Comparing with true and false guards against repeat events. The configuration
                // flag check below ensures layout work happens only on an actual change.
                if (MiShowUnavailable.IsChecked == true)
                {
                    if (M_Configuration.R_ShowUnavailable == false)
                    {
                        M_Configuration.R_ShowUnavailable = true;

                        if (M_fUnavailablePackages.Count == 0)
                        {
                            G_UnavailableLabelNone.Visibility = Visibility.Visible;
                            Sz_UnAvailable.is_minimized = true;
                        }
                        else
                        {
                            G_UnavailableLabelNone.Visibility = Visibility.Collapsed;
                            Sz_UnAvailable.is_minimized = false;
                        }
                        UpdateComponentHeights();
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Clears R_ShowUnavailable, collapses the list, minimizes its section and resizes, but
        /// only when the flag was previously set.
        /// </summary>
        private void Unavailable_UnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiShowUnavailable.IsChecked == false)
                {
                    if (M_Configuration.R_ShowUnavailable == true)
                    {
                        M_Configuration.R_ShowUnavailable = false;
                        UnavailablePackages.Visibility = Visibility.Collapsed;
                        Sz_UnAvailable.is_minimized = true;
                        UpdateComponentHeights();
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Reloads settings from the registry and the user identity, and then runs a pass, in this
        /// order, so the pass works with the freshly loaded values.
        /// </summary>
        private void Menu_Refresh(object sender, RoutedEventArgs e)
        {
            InitializeFromRegistry();
            InitialzeIdentity();
            RunAPass();
        }

        /// <summary>
        /// The Status, Name and ConnGroups items form an exclusive set: each one unchecks the other
        /// two menu items and shows only its own grid view.
        /// </summary>
        private void Status_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiByName != null)
                {
                    MiByName.IsChecked = false;
                }
                if (MiConnGroups != null)
                {
                    MiConnGroups.IsChecked = false;
                }
                if (GridViewByName != null)
                {
                    GridViewByName.Visibility = Visibility.Collapsed;
                }
                if (GridViewByStatus != null)
                {
                    GridViewByStatus.Visibility = Visibility.Visible;
                }
                if (GridViewByConnGroup != null)
                {
                    GridViewByConnGroup.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        /// <summary>
        /// Shows the by-name grid and unchecks the status and connection-group items, null-checking
        /// each element.
        /// </summary>
        private void Name_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiByStatus != null)
                {
                    MiByStatus.IsChecked = false;
                }
                if (MiConnGroups != null)
                {
                    MiConnGroups.IsChecked = false;
                }
                if (GridViewByStatus != null)
                {
                    GridViewByStatus.Visibility = Visibility.Collapsed;
                }
                if (GridViewByName != null)
                {
                    GridViewByName.Visibility = Visibility.Visible;
                }
                if (GridViewByConnGroup != null)
                {
                    GridViewByConnGroup.Visibility = Visibility.Collapsed;
                }
            }
            catch { }

        }

        /// <summary>
        /// Shows the connection-group grid and unchecks the by-name and by-status items.
        /// </summary>
        private void ConnGroups_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MiByName != null)
                {
                    MiByName.IsChecked = false;
                }
                if (MiByStatus != null)
                {
                    MiByStatus.IsChecked = false;
                }
                if (GridViewByStatus != null)
                {
                    GridViewByStatus.Visibility = Visibility.Collapsed;
                }
                if (GridViewByName != null)
                {
                    GridViewByName.Visibility = Visibility.Collapsed;
                }
                if (GridViewByConnGroup != null)
                {
                    GridViewByConnGroup.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        /// <summary>
        /// Disabling this button and enabling its opposite keeps exactly one of the two usable
        /// after a click.
        /// </summary>
        private void Button_Click_NamesExpandAll(object sender, RoutedEventArgs e)
        {
            this.Names_ExpandAll.IsEnabled = false;
            this.Names_CollapseAll.IsEnabled = true;
            // Relies on every entry in AllDetectedPackages.Items being a TreeViewItem; for any
            // other item the as-cast gives null, and setting IsExpanded throws, with no catch in
            // this handler.
            foreach (var item in this.AllDetectedPackages.Items)
            {
                    TreeViewItem tvi = item as TreeViewItem;
                    tvi.IsExpanded = true;
            }
        }

        /// <summary>
        /// Mirror of expand-all: re-enables expand, disables collapse, and collapses each top-level
        /// TreeViewItem.
        /// </summary>
        private void Button_Click_NamesCollapseAll(object sender, RoutedEventArgs e)
        {
            this.Names_ExpandAll.IsEnabled = true;
            this.Names_CollapseAll.IsEnabled = false;
            foreach (var item in this.AllDetectedPackages.Items)
            {
                TreeViewItem tvi = item as TreeViewItem;
                tvi.IsExpanded = false;
            }
        }

        /// <summary>
        /// Enables or disables the four context-menu entries from the selected row's publishing
        /// state. The first two follow "published to user" and "published globally", and the last
        /// two follow the negations of "published globally" and "published to user".
        /// </summary>
        private void CurrentContextMenu_Opened_1(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu cmu = e.Source as ContextMenu;

                if (cmu != null)
                {
                    // The row is found by index into _fCurrentPackages, so that collection must
                    // stay in the same order as the ListView's items. With no selection the index
                    // is -1, the lookup fails, and the catch logs the error.
                    int foo = CurrentPackages.SelectedIndex;

                    // App-V state takes precedence. If the row has neither an App-V nor an MSIX
                    // client item, the entries keep whatever enabled state they had from the last
                    // opening.
                    if (_fCurrentPackages[foo].cItem_appv != null)
                    {
                        // Example: a package published to the user but not globally enables
                        // entries 0 and 2 and disables 1 and 3, because entries 0 and 3, and 1 and
                        // 2, are always set to opposite values.
                        if (_fCurrentPackages[foo].cItem_appv.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[0]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[0]).IsEnabled = false; }

                        if (_fCurrentPackages[foo].cItem_appv.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[1]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[1]).IsEnabled = false; }

                        if (!_fCurrentPackages[foo].cItem_appv.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[2]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[2]).IsEnabled = false; }

                        if (!_fCurrentPackages[foo].cItem_appv.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[3]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[3]).IsEnabled = false; }
                    }

                    else if (_fCurrentPackages[foo].cItem_msix != null)
                    {
                        // Same four-entry rule, read from the MSIX client item's flags.
                        if (_fCurrentPackages[foo].cItem_msix.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[0]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[0]).IsEnabled = false; }

                        if (_fCurrentPackages[foo].cItem_msix.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[1]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[1]).IsEnabled = false; }

                        if (!_fCurrentPackages[foo].cItem_msix.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[2]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[2]).IsEnabled = false; }

                        if (!_fCurrentPackages[foo].cItem_msix.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[3]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[3]).IsEnabled = false; }
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.DumpToEventlog(1, "Error Setting Current Items context menu: " + exc.Message);
            }
        }

        /// <summary>
        /// Same enabling scheme as the current-packages menu, applied to the unauthorized list and
        /// its _fUnauthorizedPackages collection.
        /// </summary>
        private void UnauthorizedContextMenu_Opened_1(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu cmu = e.Source as ContextMenu;

                if (cmu != null)
                {
                    // The index must line up with _fUnauthorizedPackages; -1 with no selection
                    // fails the lookup and is logged at level 1.
                    int foo = UnauthorizedPackages.SelectedIndex;

                    if (_fUnauthorizedPackages[foo].cItem_appv != null)
                    {
                        if (this._fUnauthorizedPackages[foo].cItem_appv.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[0]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[0]).IsEnabled = false; }

                        if (this._fUnauthorizedPackages[foo].cItem_appv.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[1]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[1]).IsEnabled = false; }

                        if (!this._fUnauthorizedPackages[foo].cItem_appv.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[2]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[2]).IsEnabled = false; }

                        if (!this._fUnauthorizedPackages[foo].cItem_appv.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[3]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[3]).IsEnabled = false; }
                    }

                    else if (_fUnauthorizedPackages[foo].cItem_msix != null)
                    {
                        if (this._fUnauthorizedPackages[foo].cItem_msix.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[0]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[0]).IsEnabled = false; }

                        if (this._fUnauthorizedPackages[foo].cItem_msix.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[1]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[1]).IsEnabled = false; }

                        if (!this._fUnauthorizedPackages[foo].cItem_msix.IsPublishedGlobally)
                        { ((MenuItem)cmu.Items[2]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[2]).IsEnabled = false; }


                        if (!this._fUnauthorizedPackages[foo].cItem_msix.IsPublishedToUser)
                        { ((MenuItem)cmu.Items[3]).IsEnabled = true; }
                        else
                        { ((MenuItem)cmu.Items[3]).IsEnabled = false; }
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.DumpToEventlog(1, "Error Setting Unauthorized Items context menu: " + exc.Message);
            }
        }

        /// <summary>
        /// Only two entries are managed here, driven by assignment rather than publishing state.
        /// </summary>
        private void AvailableContextMenu_Opened_1(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu cmu = e.Source as ContextMenu;

                if (cmu != null)
                {
                    int foo = AvailablePackages.SelectedIndex;

                    // When R_UseAD is false, no assignment information is needed, so both entries
                    // are enabled for every row. With AD in use, entry 0 follows user assignment
                    // and entry 1 follows machine assignment.
                    if (this._fAvailablePackages[foo].isAssignedToUser || (!M_Configuration.R_UseAD))
                    { ((MenuItem)cmu.Items[0]).IsEnabled = true; }
                    else
                    { ((MenuItem)cmu.Items[0]).IsEnabled = false; }

                    if (this._fAvailablePackages[foo].isAssignedToMachine || (!M_Configuration.R_UseAD))
                    { ((MenuItem)cmu.Items[1]).IsEnabled = true; }
                    else
                    { ((MenuItem)cmu.Items[1]).IsEnabled = false; }
                }
                // Marking the event handled stops the Opened event from routing further, but this
                // line is inside the try and is skipped when an earlier line throws.
                e.Handled = true;
            }
            catch (Exception exc)
            {
                MainWindow.DumpToEventlog(1, "Error Setting Available Items context menu: " + exc.Message);
            }
        }

        /// <summary>
        /// Opens the MSIX detail window for a family tile, but only when the tile has no App-V item
        /// at all and has at least one MSIX item; App-V tiles do nothing here.
        /// </summary>
        private void Button_FamilyItemMouseDoubleClick(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The tile's DataContext supplies the family item. A sender that is not a Button,
                // or a tile without an AllPkgFamilyDisplayItem, throws, and the empty catch
                // ignores it.
                Button bt = sender as Button;
                AllPkgFamilyDisplayItem af = bt.DataContext as AllPkgFamilyDisplayItem;
                if ((af.uItem_appv == null) && (af.cItem_appv == null))
                {
                    if ((af.uItem_msix != null) || (af.cItem_msix != null))
                    {
                        // The tile's own background and border brushes are passed in, and the
                        // window is shown non-modally and activated, so several detail windows can
                        // be open at once.
                        MsixFamilyItemDetail mi = new MsixFamilyItemDetail(af, bt.Background, bt.BorderBrush);
                        mi.ShowActivated = true;
                        mi.Show();
                    }
                }
            }
            catch 
            {
                // Intentionally blank.
            }
            // Set outside the try so the double-click is marked handled even when opening the
            // window failed.
            e.Handled = true;
        }

        /// <summary>
        /// Applies the same rule as the double-click handler to a single click, but it does not
        /// mark the event handled.
        /// </summary>
        private void Button_FamilyItemClick(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Button bt = sender as Button;
                AllPkgFamilyDisplayItem af = bt.DataContext as AllPkgFamilyDisplayItem;
                if ((af.uItem_appv == null) && (af.cItem_appv == null))
                {
                    if ((af.uItem_msix != null) || (af.cItem_msix != null))
                    {
                        MsixFamilyItemDetail mi = new MsixFamilyItemDetail(af, bt.Background, bt.BorderBrush);
                        mi.ShowActivated = true;
                        mi.Show();
                    }
                }
            }
            catch
            {
                // Intentionally blank.
            }
        }
    }
}

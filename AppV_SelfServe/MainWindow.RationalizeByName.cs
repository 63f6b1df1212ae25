/*
 * Builds the package lists shown in the main window's tabs and supplies icons for them. A
 * background worker started by RunBackground_Rationalize runs BGRationalize_DoWork, which waits on
 * the remediation wait handles. It then merges AD assignments, package-store (UNC) packages and
 * client packages into App-V and MSIX families keyed by name, gives every version of each family a
 * bucket and display text, and builds connection-group families. All results are built in local
 * collections and copied to the shared M_ fields only at the end of a run that completed without
 * throwing. BGIcon_RunWorkerCompleted rebinds the list controls on the UI thread, and
 * GetIconFromUNC pulls icon images out of .msix archives through GetImageFromStream.
 */
namespace AppV_SelfServe
{
    using AppV_SelfServe.Classes;
    using AppV_SelfServe.Lists;
    using ICSharpCode.SharpZipLib.Zip;
    using Microsoft.Windows.Appx.PackageManager.Commands;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the image to show for an MSIX package in the package store, or null. A non-null
        /// IconImageSource is returned as it is. Otherwise the .msix at UNC_Folder\Msix_Filename is
        /// opened as a zip archive: when Icons has entries, only Icons[0] is tried; when Icons is
        /// empty, the first .png or .ico entry is used. The decoded image is returned but not
        /// stored back into IconImageSource here. Any exception, from opening the share to
        /// decoding, yields null.
        /// </summary>
        public ImageSource GetIconFromUNC(PkgItemUNC_Msix uncItem)
        {
            ImageSource returnValue = null;

            // The outer catch covers opening the archive in the fallback branch and anything that
            // fails outside the inner try.
            try
            {
                if (uncItem != null)
                {
                    if (uncItem.IconImageSource == null)
                    {
                        if (uncItem.Icons.Count > 0)
                        {
                            // The archive is opened on each uncached call and disposed at the end
                            // of the using block, whichever return path is taken.
                            using (ZipFile AppxService = new ZipFile(uncItem.UNC_Folder + @"\" + uncItem.Msix_Filename))
                            {
                                try
                                {
                                    string iconName = uncItem.Icons[0];
                                    ZipEntry zEntry = AppxService.GetEntry(iconName);

                                    // When the direct lookup returns null, every entry is compared
                                    // with Icons[0] by exact, case-sensitive string equality; the
                                    // first equal name is taken and logged.
                                    if (zEntry == null)
                                    {
                                        foreach (ZipEntry iZ in AppxService)
                                        {
                                            if (iZ.Name.Equals(uncItem.Icons[0]))
                                            {
                                                zEntry = iZ;
                                                iconName = iZ.Name;

                                                DumpToEventlog(7, "icon match");
                                                break;
                                            }
                                        }
                                    }

                                    // If the matched entry's compression method can't be decoded
                                    // by SharpZipLib, no other entry is tried and the method ends
                                    // up returning null.
                                    if (zEntry != null)
                                    {
                                        if (zEntry.IsCompressionMethodSupported())
                                        {
                                            // Returning inside the using blocks still disposes the
                                            // entry stream and then the zip file. The image stays
                                            // usable because GetImageFromStream decodes with
                                            // BitmapCacheOption.OnLoad, which reads all the pixels
                                            // before the stream closes.
                                            using (Stream EXTR = AppxService.GetInputStream(zEntry))
                                            {
                                                returnValue = GetImageFromStream(EXTR, iconName);
                                                return returnValue;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        else  // use the first icon in the package
                        {
                            // Fallback when the item lists no icons: entries are walked in archive
                            // order and the first one whose name ends in .png or .ico (ignoring
                            // case) and whose compression is supported is decoded. For example,
                            // with entries 'AppxManifest.xml', 'Assets/logo.png' and
                            // 'Assets/big.ico', the .png is returned. If no entry qualifies, null
                            // is returned.
                            using (ZipFile AppxService = new ZipFile(uncItem.UNC_Folder + @"\" + uncItem.Msix_Filename))
                            {
                                foreach (ZipEntry iZ in AppxService)
                                {
                                    if (iZ.Name.ToUpper().EndsWith(".PNG") || iZ.Name.ToUpper().EndsWith(".ICO"))
                                    {
                                        if (iZ.IsCompressionMethodSupported())
                                        {
                                            using (Stream EXTR = AppxService.GetInputStream(iZ))
                                            {
                                                returnValue = GetImageFromStream(EXTR, iZ.Name);
                                                return returnValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A cached image skips all archive access.
                        returnValue = uncItem.IconImageSource;
                    }
                }
            }
            catch
            {
            }

            // Reached with null when the item is null, no entry matched, compression was
            // unsupported or an exception was swallowed.
            return returnValue;
        }

        private void BGIcon_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // don't really need/want progress change
        }

        /// <summary>
        /// Touches WPF controls directly, so it depends on being raised on the UI thread, as
        /// RunWorkerCompleted is when the worker was started from that thread. It rebuilds the
        /// display collections first by name and then by connection group, hides the processing
        /// labels and rebinds each list.
        /// </summary>
        private void BGIcon_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // It wasn't working well to do all of this from sequential logic
            RationalizeDisplayByName();
            RationalizeDisplayByConnGroup();

            // The processing labels are collapsed rather than hidden, so they stop taking layout
            // space.
            G_AvailableLabelProcessing.Visibility    = Visibility.Collapsed;
            G_CurrentLabelProcessing.Visibility      = Visibility.Collapsed;
            G_UpgradeLabelProcessing.Visibility      = Visibility.Collapsed;
            G_UnauthorizedLabelProcessing.Visibility = Visibility.Collapsed;
            G_UnavailableLabelProcessing.Visibility  = Visibility.Collapsed;


            // ItemsSource is reassigned before Refresh so that a list still bound to an older
            // collection instance switches to the current _f field. Refresh then regenerates the
            // view for items whose properties changed in place.
            AvailablePackages.ItemsSource = _fAvailablePackages;
            AvailablePackages.Items.Refresh();
            AvailablePackages.InvalidateVisual();

            UpgradePackages.ItemsSource = _fUpgradablePackages;
            UpgradePackages.Items.Refresh();
            UpgradePackages.InvalidateVisual();

            UnavailablePackages.ItemsSource = _fUnavailablePackages;
            UnavailablePackages.Items.Refresh();
            UnavailablePackages.InvalidateVisual();

            CurrentPackages.ItemsSource = _fCurrentPackages;
            CurrentPackages.Items.Refresh();
            CurrentPackages.InvalidateVisual();

            UnauthorizedPackages.ItemsSource = _fUnauthorizedPackages;
            UnauthorizedPackages.Items.Refresh();
            UnauthorizedPackages.InvalidateVisual();

            UnavailablePackages.ItemsSource = _fUnavailablePackages;
            UnavailablePackages.Items.Refresh();
            UnavailablePackages.InvalidateVisual();
        }


        /// <summary>
        /// Streams the manifest at path fi and returns the text of the element named Logo,
        /// comparing reader.Name without regard to case. reader.Name includes any namespace prefix,
        /// so an element such as 'uap:Logo' doesn't match. The loop doesn't stop at a match, so
        /// when several Logo elements exist the last one read wins, and a Logo whose content can't
        /// be read as text sets the result back to null. A missing or malformed file returns
        /// whatever had been found before the failure.
        /// </summary>
        private string GetLogoIconFromMsixManifest(string fi)
        {
            string returnValue = null;

            try
            {
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fi))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:

                                if (reader.Name.ToUpper() == "LOGO")
                                {
                                    try
                                    {
                                        returnValue = reader.ReadElementContentAsString();
                                    }
                                    catch
                                    {
                                        returnValue = null;
                                    }
                                }
                                break;
                            case System.Xml.XmlNodeType.Attribute:
                                break;
                        }
                    }
                }
            }
            catch
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Same scan as GetLogoIconFromMsixManifest but for PublisherDisplayName; the same
        /// last-match, null-on-failed-read and prefix rules apply.
        /// </summary>
        private string GetPublisherDisplayNameFromMsixManifest(string fi)
        {
            string returnValue = null;

            try
            {
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fi))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:

                                if (reader.Name.ToUpper() == "PUBLISHERDISPLAYNAME")
                                {
                                    try
                                    {
                                        returnValue = reader.ReadElementContentAsString();
                                    }
                                    catch
                                    {
                                        returnValue = null;
                                    }
                                }
                                break;
                            case System.Xml.XmlNodeType.Attribute:
                                break;
                        }
                    }
                }
            }
            catch
            {
            }

            return returnValue;
        }

        // https://stackoverflow.com/questions/38032022/displaying-jpeg-from-icollection-using-sharpziplib-to-wpf-image-control
        ImageSource GetImageFromStream(Stream si, string zefile)
        {
            // Decodes one image from an open zip entry stream, choosing the decoder by the entry
            // name rather than by the bytes. Both decoders use BitmapCacheOption.OnLoad, so the
            // returned frame keeps its pixels after the caller disposes the stream. Decoder
            // exceptions propagate to the caller.
            ImageSource returnValue = null;

            // The extension test ignores case through ToUpper. Any name not ending in .PNG, for
            // example a .jpg listed in Icons, goes to the icon decoder, which throws on such data;
            // GetIconFromUNC's catch turns that into null.
            if (zefile.ToUpper().EndsWith(".PNG"))
            {
                // Only the first frame of the PNG is used.
                PngBitmapDecoder bmpDecoder = new PngBitmapDecoder(si, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                returnValue = bmpDecoder.Frames[0];
            }
            else  // ICO
            {
                IconBitmapDecoder ibd = new IconBitmapDecoder(si, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                // wh4t's a reasonably small icon frame to use, 48x48 at most?
                // down in the weeds: .ico may have multiple frames for the same size at diiferent colo(u)r resolutions
                // but let's not go there...

                int     useFrame  = 0;
                // Both values start at zero, so a file whose frames are all taller than 48 falls
                // back to frame 0.
                double  useHeight = 0;

                // Picks the tallest frame no taller than 48 units. Heights 16, 32, 48 and 256 give
                // index 2 (the 48-high frame). With two 32-high frames the first is kept, because
                // the test is strictly greater. With a single 256-high frame, useFrame stays 0.
                for (int i = 0; i < ibd.Frames.Count; i++)
                {
                    double h = ibd.Frames[i].Height;

                    if (h > useHeight && h <= 48)
                    {
                        useHeight = h;
                        useFrame  = i;
                    }
                }

                returnValue = ibd.Frames[useFrame];
            }


            return returnValue;
        }

        /// <summary>
        /// Starts the rationalize pass on a background thread. A call made while the previous
        /// worker is still busy returns at once and is dropped, not queued. A new BackgroundWorker
        /// is created for each run, so handlers never pile up on one instance.
        /// </summary>
        private void RunBackground_Rationalize()
        {
            if (BGRationalize_BackgroundWorker != null && BGRationalize_BackgroundWorker.IsBusy)
            {
                return;
            }

            // The busy check above relies on this field always pointing at the most recently
            // started worker.
            BGRationalize_BackgroundWorker = new BackgroundWorker();
            BGRationalize_BackgroundWorker.WorkerSupportsCancellation = false;
            // Progress reports go to the shared BG_ProgressChanged handler, each tagged with
            // ReportThisProgress.MainGrid in DoWork.
            BGRationalize_BackgroundWorker.WorkerReportsProgress = true;
            BGRationalize_BackgroundWorker.DoWork              += BGRationalize_DoWork;
            BGRationalize_BackgroundWorker.ProgressChanged     += BG_ProgressChanged;
            BGRationalize_BackgroundWorker.RunWorkerCompleted  += BGRationalize_RunWorkerCompleted;
            BGRationalize_BackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. The order of steps follows the data flow: both by-name passes
        /// fill the family sets that RationalizeForByState2 then reads, and connection groups are
        /// resolved against the App-V families after they have been bucketed. Any exception skips
        /// the publishing block at the end, so the previous M_ results stay in place.
        /// </summary>
        void BGRationalize_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;

                // These five lists are filled by RationalizeForByState2 and published as the M_f
                // fields at the end.
                ObservableCollection<AllPkgFamilyDisplayItem> t_fAvailablePackages   = new ObservableCollection<AllPkgFamilyDisplayItem>();
                ObservableCollection<AllPkgFamilyDisplayItem> t_fUpgradablePackages  = new ObservableCollection<AllPkgFamilyDisplayItem>();
                ObservableCollection<AllPkgFamilyDisplayItem> t_fCurrentPackages     = new ObservableCollection<AllPkgFamilyDisplayItem>();
                ObservableCollection<AllPkgFamilyDisplayItem> t_fUnauthorizedPackages = new ObservableCollection<AllPkgFamilyDisplayItem>();
                ObservableCollection<AllPkgFamilyDisplayItem> t_fUnavailablePackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

                // Progress values 5, 10, 20, 30, 40 and 100 mark the steps; nothing is reported
                // between 40 and 100, which covers the connection-group pass and the publishing.
                worker.ReportProgress(5, ReportThisProgress.MainGrid);

                WaitHandle[] waitHandles = RemediationWaitFors;

                // Blocks this worker thread, not the UI, until every handle in RemediationWaitFors
                // is signalled. There is no timeout, so a handle that never signals keeps IsBusy
                // true, and RunBackground_Rationalize ignores further calls. WaitAll with several
                // handles isn't allowed on an STA thread; the worker runs on a thread-pool thread.
                WaitHandle.WaitAll(waitHandles);

                worker.ReportProgress(10, ReportThisProgress.MainGrid);

                SortedAppVPkgFamilies t_AppVPkgsSortedByName = new SortedAppVPkgFamilies();
                SortedMsixPkgFamilies t_MsixPkgsSortedByName = new SortedMsixPkgFamilies();

                    RationalizeForByName(t_AppVPkgsSortedByName);
                worker.ReportProgress(20, ReportThisProgress.MainGrid);

                    RationalizeForByName(t_MsixPkgsSortedByName);
                worker.ReportProgress(30, ReportThisProgress.MainGrid);

                    RationalizeForByState2(t_AppVPkgsSortedByName, t_MsixPkgsSortedByName, t_fCurrentPackages, t_fUpgradablePackages, t_fAvailablePackages, t_fUnauthorizedPackages, t_fUnavailablePackages);
                worker.ReportProgress(40, ReportThisProgress.MainGrid);

                SortedConnectionGroupFamilies t_ConnectionGroupsSortedByName = new SortedConnectionGroupFamilies();

                    RationalizeForConnGroups(t_AppVPkgsSortedByName, M_UNC_ConnGroups, M_Client_ConnGroups, t_ConnectionGroupsSortedByName);



                // Publishing happens only here, after every step above has completed without
                // throwing.
                M_AppVPkgsSortedByName      = t_AppVPkgsSortedByName;
                M_MsixPkgsSortedByName      = t_MsixPkgsSortedByName;
                M_fAvailablePackages        = t_fAvailablePackages;
                M_fUpgradablePackages       = t_fUpgradablePackages;
                M_fCurrentPackages          = t_fCurrentPackages;
                M_fUnauthorizedPackages     = t_fUnauthorizedPackages;
                M_fUnavailablePackages      = t_fUnavailablePackages;
                M_ConnectionGroupsSortedByName = t_ConnectionGroupsSortedByName;

                worker.ReportProgress(100, ReportThisProgress.MainGrid);
            }
            catch (Exception ex)
            {
                // The exception ends the pass here and is not passed on through e.Error. The M_
                // fields keep their previous values, and the completed handler still runs.
                DumpToEventlog(1, "RationalizeBG: " + ex.Message);
            }
        }

        void BGRationalize_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // don't really want progress change
        }

        /// <summary>
        /// Fills the App-V family set in a fixed order: AD assignments from itemsAssigned and then
        /// itemsNotAssigned, then package-store packages, then client packages, and finally every
        /// version is given a bucket. Both AD loops pass true as the second argument, so which list
        /// an item came from is not passed on; only its user and machine authorization flags
        /// differ. When M_AD_Ou_AppItems is null, the AD step is skipped and families come only
        /// from packages.
        /// </summary>
        private void RationalizeForByName(SortedAppVPkgFamilies t_AppVPkgsSortedByName)
        {
            if (M_AD_Ou_AppItems != null)
            {
                foreach (AD_Ou_AppItem appDetect in M_AD_Ou_AppItems.itemsAssigned)
                {
                    t_AppVPkgsSortedByName.Add(appDetect.Name, true, appDetect.IsUserAuthorized, appDetect.IsMachineAuthorized);
                }

                foreach (AD_Ou_AppItem appDetect in M_AD_Ou_AppItems.itemsNotAssigned)
                {
                    t_AppVPkgsSortedByName.Add(appDetect.Name, true, appDetect.IsUserAuthorized, appDetect.IsMachineAuthorized);
                }
            }

            // Unlike the AD step, these loops expect M_UNC_Packages and M_Client_Packages to be
            // set; a null throws out of the pass to the catch in BGRationalize_DoWork.
            foreach (PkgItemUNC_AppV pkgi in M_UNC_Packages.pList_AppV)
            {
                t_AppVPkgsSortedByName.Add(pkgi);
            }
            foreach (PkgItem_AppV pkgi in M_Client_Packages.pList_AppV)
            {
                t_AppVPkgsSortedByName.Add(pkgi);
            }

            // Runs after every source has been added, so each family's full version list is known
            // before its buckets are set.
            RationalizeByNamesBucketList(t_AppVPkgsSortedByName);
        }

        /// <summary>
        /// MSIX counterpart of the App-V pass, with a dependency check added: for every store
        /// package that has dependencies, each dependency's DependencyIsPresentAtClient is
        /// recomputed from the client's MSIX packages before the package is added to the family
        /// set.
        /// </summary>
        private void RationalizeForByName(SortedMsixPkgFamilies t_MsixPkgsSortedByName)
        {
            if (M_AD_Ou_AppItems != null)
            {
                foreach (AD_Ou_AppItem appDetect in M_AD_Ou_AppItems.itemsAssigned)
                {
                    t_MsixPkgsSortedByName.Add(appDetect.Name, true, appDetect.IsUserAuthorized, appDetect.IsMachineAuthorized);
                }

                foreach (AD_Ou_AppItem appDetect in M_AD_Ou_AppItems.itemsNotAssigned)
                {
                    t_MsixPkgsSortedByName.Add(appDetect.Name, true, appDetect.IsUserAuthorized, appDetect.IsMachineAuthorized);
                }
            }

            foreach (PkgItemUNC_Msix pkgi in M_UNC_Packages.pList_Msix)
            {
                // Packages with no dependencies skip the client scan and are added directly.
                if (pkgi.Dependencies.Count>0)  // is not a frmework package
                {
                    foreach (UncItem_RequiredDependency_Msix rdi in pkgi.Dependencies) 
                    {
                        // The flag is reset first, so only a match in this pass's client list
                        // leaves it true.
                        rdi.DependencyIsPresentAtClient = false;

                        foreach(PkgItem_Msix cPkgi in M_Client_Packages.pList_Msix)
                        {
                            // The match is an exact, case-sensitive comparison of the client's
                            // PackageDisplayName with the dependency name, and the first match
                            // ends the scan. A dependency named 'Runtime' matches a client package
                            // displayed as 'Runtime' but not one displayed as 'runtime'.
                            if (cPkgi.PackageDisplayName.Equals(rdi.DepdencyPackageName))
                            {
                                rdi.DependencyIsPresentAtClient = true;
                                break;
                            }
                        }
                    }
                }

                // Added after the dependency flags are set, whether or not it has dependencies.
                t_MsixPkgsSortedByName.Add(pkgi);
            }
            foreach (PkgItem_Msix pkgi in M_Client_Packages.pList_Msix)
            {
                // Each client package is added in its own try, so one whose Add throws is skipped
                // and the rest are still added; the store loop above has no such guard.
                try
                { 
                    t_MsixPkgsSortedByName.Add(pkgi);
                }
                catch (Exception)
                {
                }
            }

            RationalizeByNamesBucketList(t_MsixPkgsSortedByName);
        }
            /// <summary>
            /// Gives every App-V version a FamilyBucket and a SuitableDisplayText, family by
            /// family. If any version is published globally or to this user, an authorized family
            /// sorts each version into Current, Upgrade or Obsolete. An unauthorized family in that
            /// case marks only its published versions Unauthorized. If no version is published,
            /// only the last entry is made Available or Unavailable, earlier entries become
            /// Obsolete, and a family with no versions gets a placeholder marked Unavailable.
            /// </summary>
            private void RationalizeByNamesBucketList(SortedAppVPkgFamilies t_AppVPkgsSortedByName)
        {
            foreach (AppVPkgFamily pF in t_AppVPkgsSortedByName.PkgFamiles)
            {
                try
                {
                    if (pF.IsAVersionPublishedGloballyOrToThisUser()) // then we're in the Current and Obsolete bucket
                    {
                        if (pF.IsAuthorized)   // authorized via user, machine, or 'both'
                        {
                            // will go to Upgrade and Obsolete buckets
                            foreach (AllPkgFamilyDisplayItem adi in pF.PkgVersions)
                            {
                                // Example for an authorized family with versions A (published,
                                // isNewerVersionAvailable true) and B (not published, false): A
                                // goes to Current with 'A newer version is available.' and B goes
                                // to Upgrade. An unpublished version with the flag true would go
                                // to Obsolete.
                                if (adi.isPublishedGloballyOrToThisUser)
                                {
                                    if (adi.isNewerVersionAvailable)
                                    {
                                        adi.SuitableDisplayText = "A newer version is available.";
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "The latest available version is in use.";
                                    }

                                    adi.FamilyBucket = FamilyBuckets.Current;
                                }
                                else
                                    if (!adi.isNewerVersionAvailable)
                                    {
                                        adi.SuitableDisplayText = "Available to upgrade current version.";
                                        adi.FamilyBucket = FamilyBuckets.Upgrade;
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "Obsolete version";
                                        adi.FamilyBucket = FamilyBuckets.Obsolete;
                                    }
                            }
                        }
                        else // not authorized
                        {
                            foreach (AllPkgFamilyDisplayItem adi in pF.PkgVersions)
                            {
                                // Versions that aren't published keep whatever bucket and text
                                // they already had.
                                if (adi.isPublishedGloballyOrToThisUser)
                                {
                                    // didAdGroupExist only chooses the wording; both cases go to
                                    // Unauthorized.
                                    if (adi.didAdGroupExist == false)
                                    {
                                        adi.SuitableDisplayText = "This package has no authorization (possibly deployed separately).";
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "This package is no longer authorized for use.";
                                    }
                                    adi.FamilyBucket = FamilyBuckets.Unauthorized;
                                }
                            }
                        }
                    }   // end of Current or Upgrade else Authorized or Unauthorized
                    else  // not published, family is either authorized for upgrade/available bucket or not authorized for unavailable bucket
                    {
                        if (pF.IsAuthorized)  // triage to either Available or Obsolete buckets
                        {
                            if (pF.PkgVersions.Count > 0)
                            {
                                // Only the entry at the last index is triaged. With versions [1.0,
                                // 2.0], index 1 is checked and index 0 becomes Obsolete in the
                                // loop below. A non-null uItem_appv means this version exists in
                                // the package store.
                                if (pF.PkgVersions[pF.PkgVersions.Count - 1].uItem_appv != null)
                                {
                                    // A package sequenced on x64 is Unavailable on a non-x64 OS:
                                    // prerequisites_SequencedOnX64 true with IsThisAnX64OS false
                                    // gives the reason 'Package requires 64-bit OS.'
                                    if (pF.PkgVersions[pF.PkgVersions.Count - 1].uItem_appv.prerequisites_SequencedOnX64 && ! IsThisAnX64OS)
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable."; 
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "Package requires 64-bit OS.";
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                    }
                                    else
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version at Package Store.";
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                    }
                                }
                                else
                                {
                                    // Without a store item, the last version is still marked
                                    // Available, with text saying it is already at the client.
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version, already at client, but not published.";
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                }

                                // Runs Count - 1 times, so a family with a single version has no
                                // Obsolete entries.
                                for (int i = 0; i < pF.PkgVersions.Count - 1; i++)
                                {
                                    pF.PkgVersions[i].SuitableDisplayText = "Obsolete";
                                    pF.PkgVersions[i].FamilyBucket = FamilyBuckets.Obsolete;
                                }
                            }
                            else // authorized but not found /loaded because of errors; it's actually unavailable for download/use at at store
                            {
                                // An authorized family with no versions gets a synthetic entry so
                                // that it still appears in a list; its assignment flags are copied
                                // from the family, and its Version is 'Unknown'.
                                AllPkgFamilyDisplayItem fi = new AllPkgFamilyDisplayItem(pF.PkgName);

                                fi.isAssignedToUser     = pF.IsAuthorizedAsUser;
                                fi.isAssignedToMachine  = pF.IsAuthorizedAsMachine;
                                fi.isAssignedSomehow    = pF.IsAuthorized;
                                fi.didAdGroupExist      = pF.DidAdGroupExist;
                                fi.Version              = "Unknown";
                                fi.SuitableDisplayText  = "Package unavailable.";
                                fi.ReasonUnavailable    = "Exists in AD and is authorized, but matching package not found in App-V package store.";
                                fi.FamilyBucket         = FamilyBuckets.Unavailable;

                                // AddVersion changes pF.PkgVersions, not the family set being
                                // enumerated, so the outer foreach continues.
                                pF.AddVersion(fi);
                            }
                        }
                        else  // not authorized either, so put 'em in the unavailable buckets
                        {
                            if (pF.PkgVersions.Count > 0)
                            {
                                pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable";

                                // Order of the reason text: an existing AD group wins; otherwise a
                                // client item (cItem_appv) gives the 'at client' reason, and
                                // failing that the store reason is used.
                                if (pF.DidAdGroupExist)
                                {
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "Exists in AD but not authorized, package does exist.";
                                }
                                else
                                {
                                    if (pF.PkgVersions[pF.PkgVersions.Count - 1].cItem_appv != null)
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, is at client but not published for you.";
                                    }
                                    else
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, package does exist at package store.";
                                    }
                                }
                                pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;

                                for (int i = 0; i < pF.PkgVersions.Count - 1; i++)
                                {
                                    pF.PkgVersions[i].SuitableDisplayText = "Obsolete";
                                    pF.PkgVersions[i].FamilyBucket = FamilyBuckets.Obsolete;
                                }
                            }
                            else
                            {
                                // Same placeholder as in the authorized branch, with a
                                // not-authorized reason.
                                AllPkgFamilyDisplayItem fi = new AllPkgFamilyDisplayItem(pF.PkgName);

                                fi.isAssignedToUser     = pF.IsAuthorizedAsUser;
                                fi.isAssignedToMachine  = pF.IsAuthorizedAsMachine;
                                fi.isAssignedSomehow    = pF.IsAuthorized;
                                fi.didAdGroupExist      = pF.DidAdGroupExist;
                                fi.Version              = "Unknown";
                                fi.SuitableDisplayText  = "Package unavailable.";
                                fi.ReasonUnavailable    = "Exists in AD but is not authorized and matching package not found in package store.";
                                fi.FamilyBucket         = FamilyBuckets.Unavailable;

                                pF.AddVersion(fi);
                            }
                        }   
                    }   // end of not published but authorized/unauthorized else
                }
                catch (Exception ex)
                {
                    // Logged per family, so the remaining families are still bucketed; the failing
                    // family keeps whatever was set before the exception.
                    DumpToEventlog(1, "RationalizeByNamesBucketList error: " + ex.Message);
                }

            }  // end of looping thru families
        }

        /// <summary>
        /// Same bucketing as the App-V overload, applied to MSIX families through uItem_msix and
        /// cItem_msix. It adds two checks on the last unpublished entry of an authorized family: an
        /// unmet required dependency makes it Unavailable, and a package that a client host package
        /// already lists as a plug-in goes to Current instead of Available.
        /// </summary>
        private void RationalizeByNamesBucketList(SortedMsixPkgFamilies t_MsixPkgsSortedByName)
        {
            foreach (MsixPkgFamily pF in t_MsixPkgsSortedByName.PkgFamiles)
            {
                try
                {
                    if (pF.IsAVersionPublishedGloballyOrToThisUser()) // then we're in the Current and Obsolete bucket
                    {
                        if (pF.IsAuthorized)   // authorized via user, machine, or 'both'
                        {
                            // will go to Upgrade and Obsolete buckets
                            foreach (AllPkgFamilyDisplayItem adi in pF.PkgVersions)
                            {
                                if (adi.isPublishedGloballyOrToThisUser)
                                {
                                    if (adi.isNewerVersionAvailable)
                                    {
                                        adi.SuitableDisplayText = "A newer version is available.";
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "The latest available version is in use.";
                                    }

                                    adi.FamilyBucket = FamilyBuckets.Current;
                                }
                                else
                                    if (!adi.isNewerVersionAvailable)
                                    {
                                        adi.SuitableDisplayText = "Available to upgrade current version.";
                                        adi.FamilyBucket = FamilyBuckets.Upgrade;
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "Obsolete version";
                                        adi.FamilyBucket = FamilyBuckets.Obsolete;
                                    }
                            }
                        }
                        else // not authorized
                        {
                            foreach (AllPkgFamilyDisplayItem adi in pF.PkgVersions)
                            {
                                if (adi.isPublishedGloballyOrToThisUser)
                                {
                                    if (adi.didAdGroupExist == false)
                                    {
                                        adi.SuitableDisplayText = "This package has no authorization (possibly deployed separately).";
                                    }
                                    else
                                    {
                                        adi.SuitableDisplayText = "This package is no longer authorized for use.";
                                    }
                                    adi.FamilyBucket = FamilyBuckets.Unauthorized;
                                }
                            }
                        }
                    }   // end of Current or Upgrade else Authorized or Unauthorized
                    else  // not published, family is either authorized for upgrade/available bucket or not authorized for unavailable bucket
                    {
                        if (pF.IsAuthorized)  // triage to either Available or Obsolete buckets
                        {
                            if (pF.PkgVersions.Count > 0)
                            {
                                // A non-null uItem_msix means the last entry exists in the MSIX
                                // package store; only then are the 64-bit, dependency and plug-in
                                // checks made.
                                if (pF.PkgVersions[pF.PkgVersions.Count - 1].uItem_msix != null)
                                {
                                    // The checks run in order: 64-bit, then dependencies, then
                                    // plug-in. A package that fails both of the first two is given
                                    // only the 64-bit reason.
                                    if ( (pF.PkgVersions[pF.PkgVersions.Count - 1].uItem_msix.prerequisites_SequencedOnX64 && ! IsThisAnX64OS) )
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable."; 
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "Package requires 64-bit OS.";
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                    }  
                                    else if (pF.PkgVersions[pF.PkgVersions.Count - 1].HasUnmetRequiredDependency)
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable."; 
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "Package requires one or more dependent packages.";
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                    }
                                    else
                                    {
                                        // Sets HasRequiredDependenciesMetAndIsActuallyPublished on
                                        // this entry; the test just below reads it, so this call
                                        // must come first.
                                        GoFigureIfAlreadyInstalledAsAPlugIn(t_MsixPkgsSortedByName, pF.PkgVersions[pF.PkgVersions.Count - 1]);

                                        // True means a client host package already lists this one
                                        // among its plug-ins, so it is shown as Current even
                                        // though no version of its own family is published.
                                        if (pF.PkgVersions[pF.PkgVersions.Count - 1].HasRequiredDependenciesMetAndIsActuallyPublished)
                                        {
                                            pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Is present as an AddOn/PlugIn/Modification Package.";
                                            pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Current;
                                        }
                                        else
                                        {
                                            pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version at Package Store.";
                                            pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                        }
                                    }
                                }
                                else
                                {
                                    // As in the App-V pass, a last entry without a store item is
                                    // still offered as Available.
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version, already at client, but not published.";
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                }

                                // Earlier entries become Obsolete whichever outcome the last entry
                                // had, including Current through the plug-in check.
                                for (int i = 0; i < pF.PkgVersions.Count - 1; i++)
                                {
                                    pF.PkgVersions[i].SuitableDisplayText = "Obsolete";
                                    pF.PkgVersions[i].FamilyBucket = FamilyBuckets.Obsolete;
                                }
                            }
                            else // authorized but not found /loaded because of errors; it's actually unavailable for download/use at at store
                            {
                                AllPkgFamilyDisplayItem fi = new AllPkgFamilyDisplayItem(pF.PkgName);

                                fi.isAssignedToUser     = pF.IsAuthorizedAsUser;
                                fi.isAssignedToMachine  = pF.IsAuthorizedAsMachine;
                                fi.isAssignedSomehow    = pF.IsAuthorized;
                                fi.didAdGroupExist      = pF.DidAdGroupExist;
                                fi.Version              = "Unknown";
                                fi.SuitableDisplayText  = "Package unavailable.";
                                fi.ReasonUnavailable    = "Exists in AD and is authorized, but matching package not found in Msix package store.";
                                fi.FamilyBucket         = FamilyBuckets.Unavailable;

                                pF.AddVersion(fi);
                            }
                        }
                        else  // not authorized either, so put 'em in the unavailable buckets
                        {
                            // Unauthorized, unpublished MSIX families follow the App-V rules, with
                            // cItem_msix choosing between the 'at client' reason and the store
                            // reason.
                            if (pF.PkgVersions.Count > 0)
                            {
                                pF.PkgVersions[pF.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable";

                                if (pF.DidAdGroupExist)
                                {
                                    pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "Exists in AD but not authorized, package does exist.";
                                }
                                else
                                {
                                    if (pF.PkgVersions[pF.PkgVersions.Count - 1].cItem_msix != null)
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, is at client but not published for you.";
                                    }
                                    else
                                    {
                                        pF.PkgVersions[pF.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, package does exist at package store.";
                                    }
                                }
                                pF.PkgVersions[pF.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;

                                for (int i = 0; i < pF.PkgVersions.Count - 1; i++)
                                {
                                    pF.PkgVersions[i].SuitableDisplayText = "Obsolete";
                                    pF.PkgVersions[i].FamilyBucket = FamilyBuckets.Obsolete;
                                }
                            }
                            else
                            {
                                AllPkgFamilyDisplayItem fi = new AllPkgFamilyDisplayItem(pF.PkgName);

                                fi.isAssignedToUser     = pF.IsAuthorizedAsUser;
                                fi.isAssignedToMachine  = pF.IsAuthorizedAsMachine;
                                fi.isAssignedSomehow    = pF.IsAuthorized;
                                fi.didAdGroupExist      = pF.DidAdGroupExist;
                                fi.Version              = "Unknown";
                                fi.SuitableDisplayText  = "Package unavailable.";
                                fi.ReasonUnavailable    = "Exists in AD but is not authorized and matching package not found in package store.";
                                fi.FamilyBucket         = FamilyBuckets.Unavailable;

                                pF.AddVersion(fi);
                            }
                        }   
                    }   // end of not published but authorized/unauthorized else
                }
                catch (Exception ex)
                {
                    // As in the App-V pass, an exception affects only this family.
                    DumpToEventlog(1, "RationalizeByNamesBucketList error: " + ex.Message);
                }
            }  // end of looping thru families
        }
            /// <summary>
            /// Decides whether a store MSIX package is already present through a host package at
            /// the client. For each dependency of uItem_msix, every family whose PkgName equals the
            /// dependency name is searched. Each version of that family with a client item lists
            /// AppxPackage plug-ins, and one whose Name equals pkgItem.DisplayName sets the flag
            /// true and ends the search. Example: DisplayName 'Tool' with dependency 'Host', where
            /// a client version of family 'Host' lists 'Tool', gives true. All comparisons are
            /// exact and case-sensitive.
            /// </summary>
            private static void GoFigureIfAlreadyInstalledAsAPlugIn(SortedMsixPkgFamilies PkgsSortedByName, AllPkgFamilyDisplayItem pkgItem)
        {
            if (pkgItem.uItem_msix != null)
            {
                foreach (UncItem_RequiredDependency_Msix reqDepItem in pkgItem.uItem_msix.Dependencies)
                {
                    foreach (MsixPkgFamily Pkgfamily in PkgsSortedByName.PkgFamiles)
                    {
                        // Matching is by family name, not version, so any client version of the
                        // host family counts.
                        if (Pkgfamily.PkgName.Equals(reqDepItem.DepdencyPackageName))  // e.g. 'Nuix'
                        {
                            foreach (AllPkgFamilyDisplayItem familyItem in Pkgfamily.PkgVersions)
                            {
                                // Versions known only from the store have no client item and are
                                // skipped.
                                if (familyItem.cItem_msix != null)
                                {
                                    foreach(AppxPackage cPkgItem in familyItem.cItem_msix.DependenciesAkaPlugins)
                                    {
                                        if (cPkgItem.Name.Equals(pkgItem.DisplayName))  // e.g. 'NuixPlugin'
                                        {
                                            pkgItem.HasRequiredDependenciesMetAndIsActuallyPublished = true; 
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }   
            }

            // Set explicitly on every path without a match, including a null uItem_msix or no
            // dependencies, so the flag never keeps an earlier value.
            pkgItem.HasRequiredDependenciesMetAndIsActuallyPublished = false;
        }
    }
}

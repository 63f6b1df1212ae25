/*
 * Sorts package versions into per-state display lists, builds connection group families from share
 * and client data and gives each group version a state, then binds the lists to the window and
 * sets section visibility. RationalizeForByState2 walks the AppV families before the MSIX families
 * and appends each version to the list matching its FamilyBucket. RationalizeForConnGroups merges
 * share and client groups into one tree keyed by name and version, links each group package to the
 * AppV package data, and derives each group's bucket from those package buckets.
 * BGRationalize_RunWorkerCompleted calls RationalizeDisplayByStatus to show the results, and the
 * color and label helpers format single package entries.
 */
using AppV_SelfServe.Classes;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;


namespace AppV_SelfServe
{
	public partial class MainWindow
	{

		/// <summary>
		/// Appends every version of every family to exactly one of the five lists, chosen by its
		/// FamilyBucket; Obsolete versions go to none and an unrecognised bucket is only logged.
		/// The lists are not cleared here, so items are appended to whatever they already hold.
		/// Items keep the families' sort order, and within each list all AppV items come before all
		/// MSIX items.
		/// </summary>
		private void RationalizeForByState2(
			SortedAppVPkgFamilies t_AppVPkgsSortedByName,
			SortedMsixPkgFamilies t_MsixPkgsSortedByName,
			System.Collections.ObjectModel.ObservableCollection<AllPkgFamilyDisplayItem> t_fCurrentPackages,
			System.Collections.ObjectModel.ObservableCollection<AllPkgFamilyDisplayItem> t_fUpgradablePackages,
			System.Collections.ObjectModel.ObservableCollection<AllPkgFamilyDisplayItem> t_fAvailablePackages,
			System.Collections.ObjectModel.ObservableCollection<AllPkgFamilyDisplayItem> t_fUnauthorizedPackages,
			System.Collections.ObjectModel.ObservableCollection<AllPkgFamilyDisplayItem> t_fUnavailablePackages)
		{
			// This outer try only catches failures while walking the families themselves; such a
			// failure ends the AppV pass early, but the MSIX pass below still runs because it has
			// its own try.
			try
			{
				foreach (AppVPkgFamily appvPkgFamily in t_AppVPkgsSortedByName.PkgFamiles)
				{
					foreach (AllPkgFamilyDisplayItem pkg in appvPkgFamily.PkgVersions)
					{
						// The per-version try means one failing Add is logged and the loop moves
						// on to the next version.
						try
						{
							switch (pkg.FamilyBucket)
							{
								case FamilyBuckets.Available:
									t_fAvailablePackages.Add(pkg);
									break;
								case FamilyBuckets.Current:
									t_fCurrentPackages.Add(pkg);
									break;
								case FamilyBuckets.Unauthorized:
									t_fUnauthorizedPackages.Add(pkg);
									break;
								case FamilyBuckets.Unavailable:
									t_fUnavailablePackages.Add(pkg);
									break;
								case FamilyBuckets.Upgrade:
									t_fUpgradablePackages.Add(pkg);
									break;
								// Obsolete versions are left out of every list and so appear in
								// none of the five sections.
								case FamilyBuckets.Obsolete:
									break;
								// Reached for any other FamilyBuckets value, for example
								// NotRequired; such a version is logged and added to no list.
								default:
									DumpToEventlog(1, "RationalizeForByState2 Unknown FamilyBucket ");
									break;
							}
						}
						catch (Exception ex)
						{
							DumpToEventlog(1, "RationalizeForByState2 Error: " + ex.Message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				DumpToEventlog(1, "RationalizeForByState2 error: " + ex.Message);
			}

			// Same dispatch for MSIX versions, kept in a separate try so that a failure in the
			// AppV pass above cannot prevent it.
			try
			{
				foreach (MsixPkgFamily msixPkgFamily in t_MsixPkgsSortedByName.PkgFamiles)
				{
					foreach (AllPkgFamilyDisplayItem pkg in msixPkgFamily.PkgVersions)
					{
						try
						{
							switch (pkg.FamilyBucket)
							{
								case FamilyBuckets.Available:
									t_fAvailablePackages.Add(pkg);
									break;
								case FamilyBuckets.Current:
									t_fCurrentPackages.Add(pkg);
									break;
								case FamilyBuckets.Unauthorized:
									t_fUnauthorizedPackages.Add(pkg);
									break;
								case FamilyBuckets.Unavailable:
									t_fUnavailablePackages.Add(pkg);
									break;
								case FamilyBuckets.Upgrade:
									t_fUpgradablePackages.Add(pkg);
									break;
								case FamilyBuckets.Obsolete:
									break;
								default:
									DumpToEventlog(1, "RationalizeForByState2 Unknown FamilyBucket ");
									break;
							}
						}
						catch (Exception ex)
						{
							DumpToEventlog(1, "RationalizeForByState2 Error: " + ex.Message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				DumpToEventlog(1, "RationalizeForByState2 error: " + ex.Message);
			}
		}

	/// <summary>
	/// Builds or updates the connection group tree in four passes: share groups, client groups,
	/// package lookup, then bucketing. Families are matched by display name and members by version
	/// id, so a group seen both in the share and on the client ends up as one member with
	/// GroupIsInShare and GroupIsAtClient both set. Only the share pass copies a group's package
	/// list, and only when it creates the member, so the share pass must run before the client
	/// pass; otherwise members first made from client data would never receive their packages.
	/// </summary>
	private void RationalizeForConnGroups(
		   SortedAppVPkgFamilies t_AppVPkgsSortedByName,
			Lists.List_UNC_AppVConnGroups UncConnGroups,
			Lists.List_ClientAppVConnGroups ClientConnGroups,
			SortedConnectionGroupFamilies t_ConnectionGroupsSortedByName)
		{
			// Level 8 is used for pass markers and level 9 (lvl + 1) for per-item detail sent to
			// DumpToEventlog.
			int lvl = 8;
			DumpToEventlog(lvl, "START RationalizeforConnGroups");

		   

			DumpToEventlog(lvl, "RationalizeforConnGroups: Look at UNC Groups");
			foreach (ConnGroupUNC_AppV incongitem in UncConnGroups.pList_AppV)
			{
				// A failure for one share group, for example a null FolderName reaching
				// StartsWith, is swallowed silently and the loop goes on; work done before the
				// failure, such as adding a new family, stays in place.
				try
				{
					// Find the ConnGroup Family, if it doesn't exist, create it. Either way, store it
					ConnectionGroupFamily t_cgf = t_ConnectionGroupsSortedByName.FindFamilyByName(incongitem.DisplayName);
					if (t_cgf == null)
					{
						DumpToEventlog(lvl + 1, "RationalizeforConnGroups: New Group Family " + incongitem.DisplayName);
						// The family id comes from the first group seen with this name; later
						// groups with the same name but another AppConnectionGroupId join this
						// family anyway.
						t_cgf = new ConnectionGroupFamily(incongitem.DisplayName, incongitem.AppConnectionGroupId);
						t_ConnectionGroupsSortedByName.Add(t_cgf);
					}

					// Find the ConnGroup Family Member, if it doesn't exist, create it. Either way, store it
					ConnectionGroupFamilyMember t_cgfm = t_cgf.FindMemberByVersionId(incongitem.VersionId);
					if (t_cgfm == null)
					{
						DumpToEventlog(lvl + 1, "RationalizeforConnGroups: New Group Family Member" + incongitem.VersionId);
						t_cgfm = new ConnectionGroupFamilyMember();
						t_cgf.Members.Add(t_cgfm);
						t_cgfm.ConnectionGroupName = incongitem.DisplayName;
						t_cgfm.ConnectionGroupId = incongitem.AppConnectionGroupId;
						t_cgfm.GroupVersionId = incongitem.VersionId;
						t_cgfm.GroupPriority = incongitem.Priority;
						// Packages are copied only into a newly created member; when the member
						// already exists its package list is left unchanged.
						foreach (AppVCGItem pkg in incongitem.Packages)
						{
							ConnectionGroupFamilyMemberPackage newpkg = new ConnectionGroupFamilyMemberPackage();
							newpkg.DisplayName = pkg.DisplayName;
							newpkg.PackageId = pkg.PackageId;
							newpkg.VersionId = pkg.VersionId;
							newpkg.IsOptionalPackage = pkg.IsOptionalPackage;
							newpkg.IsOptionalPackageVersion = pkg.IsOptionalPackageVersion;
							t_cgfm.Packages.Add(newpkg);
						}
					}
					// Set for every share group, whether the member was just created or already
					// existed.
					t_cgfm.GroupIsInShare = true;
					// A folder starting with two backslashes is treated as a UNC path and joined
					// with a backslash, anything else with a forward slash: FolderName \\s\g with
					// Filename x.xml gives \\s\g\x.xml, while g/v gives g/v/x.xml.
					if (incongitem.FolderName.StartsWith(@"\\"))
					{
						t_cgfm.SharePath = incongitem.FolderName + @"\" + incongitem.Filename;
					}
					else
					{
						t_cgfm.SharePath = incongitem.FolderName + @"/" + incongitem.Filename;
					}
				}
				catch
				{
				}
			}

			DumpToEventlog(lvl, "RationalizeforConnGroups: Look at Client Groups");
			// Client groups reuse a member made by the share pass when name and version match; a
			// member created here gets no packages from this pass, so the bucket pass finds no
			// package states for it.
			foreach (ClientConnGroup_AppV incccitem in ClientConnGroups.ccg_appvList)
			{
				try
				{
					// Find the ConnGroup Family, if it doesn't exist, create it. Either way, store it
					ConnectionGroupFamily t_cgf = t_ConnectionGroupsSortedByName.FindFamilyByName(incccitem.DisplayName);
					if (t_cgf == null)
					{
						DumpToEventlog(lvl + 1, "RationalizeforConnGroups: New Group Family " + incccitem.DisplayName);
						t_cgf = new ConnectionGroupFamily(incccitem.DisplayName, incccitem.AppConnectionGroupId);
						t_ConnectionGroupsSortedByName.Add(t_cgf);
					}

					// Find the ConnGroup Family Member, if it doesn't exist, create it. Either way, store it
					ConnectionGroupFamilyMember t_cgfm = t_cgf.FindMemberByVersionId(incccitem.VersionId);
					if (t_cgfm == null)
					{
						DumpToEventlog(lvl + 1, "RationalizeforConnGroups: New AppV Group Family Member" + incccitem.VersionId);
						t_cgfm = new ConnectionGroupFamilyMember();
						t_cgf.Members.Add(t_cgfm);
						t_cgfm.ConnectionGroupName = incccitem.DisplayName;
						t_cgfm.ConnectionGroupId = incccitem.AppConnectionGroupId;
						t_cgfm.GroupVersionId = incccitem.VersionId;
						t_cgfm.GroupPriority = incccitem.Priority;
					}
					else
					{
						DumpToEventlog(lvl + 1, "RationalizeforConnGroups: Existing AppV Group Family Member" + incccitem.VersionId);
					}
					// Marks client presence and overwrites both enabled flags with the client's
					// values on every visit.
					t_cgfm.GroupIsAtClient = true;
					t_cgfm.GroupIsEnabledGlobally = incccitem.IsEnabledGlobally;
					t_cgfm.GroupIsEnabledToUser = incccitem.IsEnabledToUser;
				}
				catch { }
			}

			DumpToEventlog(lvl, "RationalizeforConnGroups: Look at UNC Packages");
			// For each group package, finds the AppV family by PackageId and copies its
			// authorization flags, then finds the exact version and copies its publication flags
			// and FamilyBucket; only AppV families are searched, MSIX families are not consulted.
			foreach (ConnectionGroupFamily connFamily in t_ConnectionGroupsSortedByName.Families)
			{
				foreach (ConnectionGroupFamilyMember connFamilyMember in connFamily.Members)
				{
					foreach (ConnectionGroupFamilyMemberPackage connFamilyMemberPackage in connFamilyMember.Packages)
					{
						try
						{
							DumpToEventlog(lvl + 1, "RationalizeforConnGroups: Check " + connFamily.ConnectionGroupName + " " + connFamilyMember.GroupVersionId + " " +
								connFamilyMemberPackage.DisplayName + " " + connFamilyMemberPackage.VersionId);
							// Look for the package by PackageId
							AppVPkgFamily t_pkgFamily = t_AppVPkgsSortedByName.FindFamilyByPackageId(connFamilyMemberPackage.PackageId);
							if (t_pkgFamily != null)
							{
								DumpToEventlog(lvl, "RationalizeforConnGroups: Found " + connFamilyMemberPackage.DisplayName);
								connFamilyMemberPackage.IsPackageKnown = true;
								connFamilyMemberPackage.IsPackageAssignedToUser = t_pkgFamily.IsAuthorizedAsUser;
								connFamilyMemberPackage.IsPackageAssignedToMachine = t_pkgFamily.IsAuthorizedAsMachine;
								connFamilyMemberPackage.IsPackageAssignedAnyway = t_pkgFamily.IsAuthorized;

								// Now look for the right version
								AllPkgFamilyDisplayItem t_pfdi = t_pkgFamily.FindPFDI_byVersionId(connFamilyMemberPackage.VersionId);
								if (t_pfdi != null)
								{
									DumpToEventlog(lvl, "RationalizeforConnGroups: Found PFDI, AtClient? " + t_pfdi.isAtClient);
									connFamilyMemberPackage.IsPackageVersionKnown = true;
									connFamilyMemberPackage.IsPackageVersionAtClient = t_pfdi.isAtClient;
									connFamilyMemberPackage.IsPackageVersionPublishedGloballyOrToThisUser = t_pfdi.isPublishedGloballyOrToThisUser;
									connFamilyMemberPackage.IsPackageVersionPublishedToMachine = t_pfdi.isPublishedGlobally;
									connFamilyMemberPackage.IsPackageVersionPublishedToUser = t_pfdi.isPublishedToThisUser;
									connFamilyMemberPackage.PackageBucket = t_pfdi.FamilyBucket;
								}
								else if (connFamilyMemberPackage.IsOptionalPackageVersion || connFamilyMemberPackage.IsOptionalPackage)
								{
									// A known package whose listed version is absent becomes
									// NotRequired only if it is optional as a package or as a
									// version; otherwise PackageBucket keeps the value it already
									// had.
									connFamilyMemberPackage.PackageBucket = FamilyBuckets.NotRequired;
								}
							}
							else
							{
								// For an unknown package only IsOptionalPackage is checked, so a
								// package that is optional just by version keeps its prior bucket.
								if (connFamilyMemberPackage.IsOptionalPackage)
								{
									connFamilyMemberPackage.PackageBucket = FamilyBuckets.NotRequired;
								}
							}
						}
						catch
						{
						}
					}
				}
			}

			// Derives each member's ConnGroupBuckets value from where the group is found and the
			// buckets of its packages; Obsolete, Unauthorized, Unavailable and NotRequired
			// packages set none of the three flags.
			DumpToEventlog(lvl, "RationalizeforConnGroups: Bucketize Groups");
			foreach (ConnectionGroupFamily connFamily in t_ConnectionGroupsSortedByName.Families)
			{
				foreach (ConnectionGroupFamilyMember connFamilyMember in connFamily.Members)
				{
					bool HasAvialVersion = false;
					bool HasCurrentVersion = false;
					bool HasUpgradeVersion = false;
					foreach (ConnectionGroupFamilyMemberPackage pkg in connFamilyMember.Packages)
					{
						switch (pkg.PackageBucket)
						{
							case FamilyBuckets.Available:
								HasAvialVersion = true;
								break;
							case FamilyBuckets.Current:
								HasCurrentVersion = true;
								break;
							case FamilyBuckets.Obsolete:
								break;
							case FamilyBuckets.Unauthorized:
								break;
							case FamilyBuckets.Unavailable:
								break;
							case FamilyBuckets.Upgrade:
								HasUpgradeVersion = true;
								break;
							case FamilyBuckets.NotRequired:
								break;
						}
					}
					// Unavailable is the starting value and also the result for a group absent
					// from the client with no Current or Available package, which includes a group
					// with no packages at all.
					ConnGroupBuckets t_bucket = ConnGroupBuckets.Unavailable;
					// Trace: a group at the client, enabled neither for the user nor globally,
					// found in the share, with one Upgrade package, becomes Upgrade; the same
					// group not in the share becomes Unauthorized. An enabled group at the client
					// is Current whatever its packages are.
					if (connFamilyMember.GroupIsAtClient)
					{
						if (connFamilyMember.GroupIsEnabledToUser || connFamilyMember.GroupIsEnabledGlobally)
						{
							t_bucket = ConnGroupBuckets.Current;
						}
						else if (connFamilyMember.GroupIsInShare)
						{
							if (HasUpgradeVersion)
							{
								t_bucket = ConnGroupBuckets.Upgrade;
							}
							else
							{
								t_bucket = ConnGroupBuckets.Available;
							}
						}
						else
						{
							t_bucket = ConnGroupBuckets.Unauthorized;
						}
					}
					else
					{
						// A group not at the client needs at least one Current or Available
						// package: packages Current and Upgrade give Upgrade, while Current and
						// Unavailable give Available.
						if (HasCurrentVersion || HasAvialVersion)
						{
							if (HasUpgradeVersion)
							{
								t_bucket = ConnGroupBuckets.Upgrade;
							}
							else
							{
								t_bucket = ConnGroupBuckets.Available;
							}
						}
						else
						{
							t_bucket = ConnGroupBuckets.Unavailable;
						}
					}
					connFamilyMember.GroupMemberBucket = t_bucket;
				}
			}
			DumpToEventlog(lvl, "END RationalizeforConnGroups");
		}


		/// <summary>
		/// Runs when the background work reports completion: refreshes the package sections, then
		/// calls RunBackground_Icon, then logs completion at level 3.
		/// </summary>
		private void BGRationalize_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			RationalizeDisplayByStatus();
			RunBackground_Icon();
			DumpToEventlog(3, "Rationalization of packages and connection groups COMPLETE.");
		}

		/// <summary>
		/// Binds the five collections to their list controls, then for each section hides the
		/// processing label and shows either the list or a none label, minimizing empty sections;
		/// UpdateComponentHeights runs last so it sees the final is_minimized values.
		/// </summary>
		private void RationalizeDisplayByStatus()
		{
			// Each list gets ItemsSource, then Items.Refresh and InvalidateVisual, so it redraws
			// from the collection even if that same instance was already bound.
			AvailablePackages.ItemsSource = _fAvailablePackages;
			AvailablePackages.Items.Refresh();
			AvailablePackages.InvalidateVisual();
			UpgradePackages.ItemsSource = _fUpgradablePackages;
			UpgradePackages.Items.Refresh();
			UpgradePackages.InvalidateVisual();
			CurrentPackages.ItemsSource = _fCurrentPackages;
			CurrentPackages.Items.Refresh();
			CurrentPackages.InvalidateVisual();
			UnauthorizedPackages.ItemsSource = _fUnauthorizedPackages;
			UnauthorizedPackages.Items.Refresh();
			UnauthorizedPackages.InvalidateVisual();
			UnavailablePackages.ItemsSource = _fUnavailablePackages;
			UnavailablePackages.Items.Refresh();
			UnavailablePackages.InvalidateVisual();

			// The empty checks in both branches read the M_f collections, while the controls above
			// were bound to the _f collections.
			if (!M_Configuration.R_AutoApply)
			{
				G_AvailableLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_fAvailablePackages.Count == 0)
				{
					G_AvailableLabelNone.Visibility = Visibility.Visible;
					Sz_Available.is_minimized = true;
				}
				else
				{
					G_AvailableLabelNone.Visibility = Visibility.Collapsed;
					AvailablePackages.Visibility = Visibility.Visible;
					Sz_Available.is_minimized = false;
				}
				G_IsAutoApply1.Visibility = Visibility.Collapsed;

				G_UpgradeLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_fUpgradablePackages.Count == 0)
				{
					G_UpgradeLabelNone.Visibility = Visibility.Visible;
					Sz_Upgrade.is_minimized = true;
				}
				else
				{
					G_UpgradeLabelNone.Visibility = Visibility.Collapsed;
					UpgradePackages.Visibility = Visibility.Visible;
					Sz_Upgrade.is_minimized = false;
				}
				G_IsAutoApply2.Visibility = Visibility.Collapsed;


				G_CurrentLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_fCurrentPackages.Count == 0)
				{
					G_CurrentLabelNone.Visibility = Visibility.Visible;
					Sz_Current.is_minimized = true;
				}
				else
				{
					G_CurrentLabelNone.Visibility = Visibility.Collapsed;
					CurrentPackages.Visibility = Visibility.Visible;
					Sz_Current.is_minimized = false;
				}

				G_UnauthorizedLabelProcessing.Visibility = Visibility.Collapsed;
				// Unauthorized and Unavailable are only updated when configured to be shown;
				// otherwise only their processing label is hidden and the rest of the section
				// stays as it was.
				if (M_Configuration.R_ShowUnauthorized)
				{
					if (M_fUnauthorizedPackages.Count == 0)
					{
						G_UnauthorizedLabelNone.Visibility = Visibility.Visible;
						Sz_Unauthorized.is_minimized = true;
					}
					else
					{
						G_UnauthorizedLabelNone.Visibility = Visibility.Collapsed;
						UnauthorizedPackages.Visibility = Visibility.Visible;
						Sz_Unauthorized.is_minimized = false;
					}
				}
				G_UnavailableLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_Configuration.R_ShowUnavailable)
				{
					if (M_fUnavailablePackages.Count == 0)
					{
						G_UnavailableLabelNone.Visibility = Visibility.Visible;
						Sz_UnAvailable.is_minimized = true;
					}
					else
					{
						G_UnavailableLabelNone.Visibility = Visibility.Collapsed;
						UnavailablePackages.Visibility = Visibility.Visible;
						Sz_UnAvailable.is_minimized = false;
					}
				}
			}
			else
			{
				// With auto-apply on, Available and Upgrade are always minimized and show the
				// auto-apply labels instead of their list or none label, whatever their counts.
				G_AvailableLabelProcessing.Visibility = Visibility.Collapsed;
				G_AvailableLabelNone.Visibility = Visibility.Collapsed;
				G_IsAutoApply1.Visibility = Visibility.Visible;
				Sz_Available.is_minimized = true;

				G_UpgradeLabelProcessing.Visibility = Visibility.Collapsed;
				G_UpgradeLabelNone.Visibility = Visibility.Collapsed;
				G_IsAutoApply2.Visibility = Visibility.Visible;
				Sz_Upgrade.is_minimized = true;

				G_CurrentLabelProcessing.Visibility = Visibility.Collapsed;
				// Unlike the branch above, the empty case here also collapses the list control
				// itself.
				if (M_fCurrentPackages.Count == 0)
				{
					Sz_Current.is_minimized = true;
					G_CurrentLabelNone.Visibility = Visibility.Visible;
					CurrentPackages.Visibility = Visibility.Collapsed;
				}
				else
				{
					Sz_Current.is_minimized = false;
					CurrentPackages.Visibility = Visibility.Visible;
					G_CurrentLabelNone.Visibility = Visibility.Collapsed;
				}
				G_UnauthorizedLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_Configuration.R_ShowUnauthorized)
				{
					if (M_fUnauthorizedPackages.Count == 0)
					{
						Sz_Unauthorized.is_minimized = true;
						G_UnauthorizedLabelNone.Visibility = Visibility.Visible;
						UnauthorizedPackages.Visibility = Visibility.Collapsed;
					}
					else
					{
						Sz_Unauthorized.is_minimized = false;
						UnauthorizedPackages.Visibility = Visibility.Visible;
						G_UnauthorizedLabelNone.Visibility = Visibility.Collapsed;
					}
				}
				G_UnavailableLabelProcessing.Visibility = Visibility.Collapsed;
				if (M_Configuration.R_ShowUnavailable)
				{
					if (M_fUnavailablePackages.Count == 0)
					{
						Sz_UnAvailable.is_minimized = true;
						G_UnavailableLabelNone.Visibility = Visibility.Visible;
						UnavailablePackages.Visibility = Visibility.Collapsed;
					}
					else
					{
						Sz_UnAvailable.is_minimized = false;
						UnavailablePackages.Visibility = Visibility.Visible;
						G_UnavailableLabelNone.Visibility = Visibility.Collapsed;
					}
				}
			}
			UpdateComponentHeights();
		}

		/// <summary>
		/// Brush set for one package tile: border, background, and separate foregrounds for label
		/// text and data text; any field left unset stays null.
		/// </summary>
		public struct MyGridColors
		{
			public Brush BorderBrush;
			public Brush Background;
			public Brush ForegroundLabel;
			public Brush ForegroundData;
		}

		/// <summary>
		/// Picks brushes from the version's FamilyBucket. For Available, Current and Obsolete, a
		/// newer version switches the data foreground to the pale yellow RGB(248, 248, 144) that is
		/// also the Upgrade background; e.g. Current with a newer version gives a green border,
		/// light green background, black labels and pale yellow data.
		/// </summary>
		public MyGridColors DeterminePackageGridColors(AppVPkgFamily pFamily, AllPkgFamilyDisplayItem dItem)
		{
			MyGridColors t_Colors = new MyGridColors();
			switch (dItem.FamilyBucket)
			{
				case FamilyBuckets.Available:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.Blue);
						t_Colors.Background = new SolidColorBrush(Colors.LightBlue);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.Blue);
						t_Colors.Background = new SolidColorBrush(Colors.LightBlue);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.MidnightBlue);
					}
					break;
				case FamilyBuckets.Current:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.Green);
						t_Colors.Background = new SolidColorBrush(Colors.LightGreen);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.Green);
						t_Colors.Background = new SolidColorBrush(Colors.LightGreen);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.DarkGreen);
					}
					break;
				case FamilyBuckets.Obsolete:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.DarkGray);
						t_Colors.Background = new SolidColorBrush(Colors.Gray);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.BorderBrush = new SolidColorBrush(Colors.DarkGray);
						t_Colors.Background = new SolidColorBrush(Colors.Gray);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.White);
					}
					break;
				case FamilyBuckets.Unauthorized:
					t_Colors.BorderBrush = new SolidColorBrush(Colors.Red);
					t_Colors.Background = new SolidColorBrush(Colors.Maroon);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.LightGreen);
					break;
				case FamilyBuckets.Unavailable:
					t_Colors.BorderBrush = new SolidColorBrush(Colors.DarkGray);
					t_Colors.Background = new SolidColorBrush(Colors.Black);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.Red);
					break;
				case FamilyBuckets.Upgrade:
					t_Colors.BorderBrush = new SolidColorBrush(Color.FromRgb(232, 232, 128));
					t_Colors.Background = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.MidnightBlue);
					break;
				// Any other bucket, such as NotRequired, gets a brown background and white text,
				// with BorderBrush left null.
				default:
					t_Colors.Background = new SolidColorBrush(Colors.Brown);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.White);
					break;
			}
			return t_Colors;
		}
		/// <summary>
		/// Same bucket and color choices as the AppV overload, except that no case sets
		/// BorderBrush, so it is null in every result.
		/// </summary>
		public MyGridColors DeterminePackageGridColors(MsixPkgFamily pFamily, AllPkgFamilyDisplayItem dItem)
		{
			MyGridColors t_Colors = new MyGridColors();
			switch (dItem.FamilyBucket)
			{
				case FamilyBuckets.Available:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.Background = new SolidColorBrush(Colors.LightBlue);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.Background = new SolidColorBrush(Colors.LightBlue);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.MidnightBlue);
					}
					break;
				case FamilyBuckets.Current:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.Background = new SolidColorBrush(Colors.LightGreen);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.Background = new SolidColorBrush(Colors.LightGreen);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.DarkGreen);
					}
					break;
				case FamilyBuckets.Obsolete:
					if (dItem.isNewerVersionAvailable)
					{
						t_Colors.Background = new SolidColorBrush(Colors.Gray);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
						t_Colors.ForegroundData = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					}
					else
					{
						t_Colors.Background = new SolidColorBrush(Colors.Gray);
						t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
						t_Colors.ForegroundData = new SolidColorBrush(Colors.White);
					}
					break;
				case FamilyBuckets.Unauthorized:
					t_Colors.Background = new SolidColorBrush(Colors.Maroon);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.LightGreen);
					break;
				case FamilyBuckets.Unavailable:
					t_Colors.Background = new SolidColorBrush(Colors.Black);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.Red);
					break;
				case FamilyBuckets.Upgrade:
					t_Colors.Background = new SolidColorBrush(Color.FromRgb(248, 248, 144));
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.Black);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.MidnightBlue);
					break;
				default:
					t_Colors.Background = new SolidColorBrush(Colors.Brown);
					t_Colors.ForegroundLabel = new SolidColorBrush(Colors.White);
					t_Colors.ForegroundData = new SolidColorBrush(Colors.White);
					break;
			}
			return t_Colors;
		}
		/// <summary>
		/// Adds a label TextBlock and then a data TextBlock to parent, each with its own margin and
		/// the matching foreground brush from mgc.
		/// </summary>
		public void AddFormatedLabelData(
			System.Windows.Controls.StackPanel parent,
			string Label,
			string Data,
			Thickness marginLabel,
			Thickness marginData,
			MyGridColors mgc)
		{
			// Both blocks are built before either is added, so a failure while building adds
			// nothing to parent; any exception is swallowed.
			try
			{
				System.Windows.Controls.TextBlock tbl_label = new System.Windows.Controls.TextBlock();
				tbl_label.Text = Label;
				tbl_label.Margin = marginLabel;
				tbl_label.Foreground = mgc.ForegroundLabel;
				System.Windows.Controls.TextBlock tbl_data = new System.Windows.Controls.TextBlock();
				tbl_data.Text = Data;
				tbl_data.Margin = marginData;
				tbl_data.Foreground = mgc.ForegroundData;

				// The label is added first so it precedes its data in the panel's stacking order.
				parent.Children.Add(tbl_label);
				parent.Children.Add(tbl_data);
			}
			catch (Exception)
			{
			}
		}

	}
}

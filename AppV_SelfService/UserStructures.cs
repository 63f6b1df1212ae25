using System.Collections.Generic;
using Microsoft.PowerShell.Commands;

namespace AppV_SelfService
{
    public class UserStructure_AppV
    {
        /// <summary>
        /// Packages found on the UNC repository.
        /// </summary>
        public List_UNC_AppVPackages UNC_AppVPackages;

        /// <summary>
        /// Connection-group definitions discovered on the UNC repository.
        /// </summary>
        public List_UNC_AppVConnGroups UNC_AppVConnGroups;

        /// <summary>
        /// Packages on the local AppV client.
        /// </summary>
        public List_AppV_Client_Pkgs Client_AppV_Packages;

        /// <summary>
        /// Connection groups on the local AppV client.
        /// </summary>
        public List_ClientConnGroups Client_ConnGroups;

        /// <summary>
        /// Packages grouped by package family (Name).
        /// </summary>
        public SortedAppVPkgFamilies PkgsSortedByName = new SortedAppVPkgFamilies();

        /// <summary>
        /// Connection-group families keyed by Name.
        /// </summary>
        public SortedConnectionGroupFamilies ConnectionGroupsSortedByName = new SortedConnectionGroupFamilies();
    }

    public class UserStructure_Msix
    {
        /// <summary>
        /// Packages found on the UNC repository.
        /// </summary>
        public List_UNC_MsixPackages UNC_MsixPackages;

        /// <summary>
        /// Packages on the local MSIX client.
        /// </summary>
        public List_Msix_Client_Pkgs Client_Msix_Packages;

        /// <summary>
        /// Packages grouped by package family (Name).
        /// </summary>
        public SortedMsixPkgFamilies PkgsSortedByName = new SortedMsixPkgFamilies();
    }

    public class UserStructures
    {
        /// <summary>
        /// List of AD OU typed data items.
        /// </summary>
        public List_AD_Ou_AppItems AD_Ou_AppItems;

        /// <summary>
        /// App-V management type state.
        /// </summary>
        public UserStructure_AppV appv = new UserStructure_AppV();

        /// <summary>
        /// MSIX management type state.
        /// </summary>
        public UserStructure_Msix msix = new UserStructure_Msix();
    }
}

/*
 * Holds the state of one App-V package as a plain set of settable properties and lists, with no
 * logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace AppV_SelfService
{
    public class PkgItem_AppV
    {
        #region publicData

        public string Name { get; set; }
        public string FilePathName { get; set; }
        public string DisplayName { get; set; }
        public string PackageId { get; set; }
        public string VersionId { get; set; }
        public string Version { get; set; }
        public bool IsPublishedToUser { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool InUse { get; set; }
        /// <summary>
        /// PackageSize and PercentLoaded are unsigned, so they cannot hold negative values.
        /// </summary>
        public uint PackageSize { get; set; }
        public uint PercentLoaded { get; set; }
        public bool IsLoading { get; set; }
        public bool HasAssetIntelligence { get; set; }
        public String PubState { get; set; }    // "Pending" or "Error" or ""

        // new in v3
        public bool IsAtClient { get; set; }
        public bool IsInContentStore { get; set; }
        public string UNCPath { get; set; }
        public bool IsInAnyConnGroup { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add names without a null check; the same holds
        /// for the two config file lists below.
        /// </summary>
        public List<string> ConnGroupNames = new List<string>();

        /// <summary>
        /// The cached file name fields start as empty strings, not null.
        /// </summary>
        public string Cached_DeploymentCfgFileName = "";
        public string Cached_UserCfgFileName_Global = "";
        public string Cached_UserCfgFileName_User = "";

        public List<string> DeploymentCfgFile = new List<string>();
        public List<string> UserCfgFile = new List<string>();
        #endregion
    }
}

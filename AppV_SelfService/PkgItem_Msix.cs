/*
 * Holds the properties of one MSIX package together with flags for whether it is published
 * globally, published to the user, or present at the client. The three flags start false.
 * Dependencies are kept as AppxPackage objects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Windows.Appx.PackageManager.Commands;

namespace AppV_SelfService
{
    public class PkgItem_Msix
    {
        public string PackageDisplayName { get; set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string Version { get; set; }
        public string Architecture { get; set; }
        public string InstallLocation { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool IsPublishedToUser { get; set; }
        public bool IsAtClient { get; set; }
        /// <summary>
        /// Upper-cases Architecture before comparing, so "x64" and "X64" both give true, and any
        /// other value such as "x86" gives false.
        /// </summary>
        public bool bIsx64
        {
            get
            {
                if (this.Architecture.ToUpper().Equals("X64"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts empty, so callers can add dependencies without a null check.
        /// </summary>
        public List<AppxPackage> DependenciesAkaPlugins { get; set; } = new List<AppxPackage>();

        public PkgItem_Msix()
        {
            IsAtClient = false;
            IsPublishedGlobally = false;
            IsPublishedToUser=false;
        }
    }
}

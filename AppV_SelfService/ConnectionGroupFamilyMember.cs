/*
 * Plain data holders that describe a connection group and its member packages, including where
 * each was found and how it is assigned or published. The fields are public and carry no logic.
 * The bucket fields hold a classification that other code sets.
 */
using System.Collections.Generic;

namespace AppV_SelfService
{
    public class ConnectionGroupFamilyMemberPackage
    {
        public string DisplayName;
        public string PackageId;
        public string VersionId;
        public bool IsPackageKnown;
        public bool IsOptionalPackage;
        public bool IsOptionalPackageVersion;
        public bool IsPackageVersionKnown;
        public bool IsPackageAssignedToUser;
        public bool IsPackageAssignedToMachine;
        public bool IsPackageAssignedAnyway;
        public bool IsPackageAtClient;
        public bool IsPackageVersionAtClient;
        public bool IsPackageVersionPublishedGloballyOrToThisUser;
        public bool IsPackageVersionPublishedToMachine;
        public FamilyBuckets PackageBucket;
    }

    public class ConnectionGroupFamilyMember
    {
        public string ConnectionGroupName;
        public string ConnectionGroupId;
        public string GroupVersionId;
        public string GroupPriority;
        /// <summary>
        /// Starts empty rather than null, so it can be joined to other strings before any share
        /// path is known.
        /// </summary>
        public string SharePath = "";
        public bool GroupIsInShare;
        public bool GroupIsAtClient;
        public ConnGroupBuckets GroupMemberBucket;

        /// <summary>
        /// Starts as an empty list, so packages can be added without creating it first.
        /// </summary>
        public List<ConnectionGroupFamilyMemberPackage> Packages = new List<ConnectionGroupFamilyMemberPackage>();
    }
}

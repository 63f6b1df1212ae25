namespace AppV_SelfServe.Classes
{
    // NotRequired comes first: a version that rationalizing leaves without a bucket is left alone.
    public enum FamilyBuckets
    {
        NotRequired,
        Available,
        Current,
        Obsolete,
        Unauthorized,
        Unavailable,
        Upgrade
    }

    public enum ConnGroupBuckets
    {
        Available,
        Current,
        Obsolete,
        Unauthorized,
        Unavailable,
        Upgrade
    }
}

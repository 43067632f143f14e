namespace ZalveRix.Core.DuctLines
{
    /// <summary>What kind of block a duct line meets.</summary>
    public enum DuctBlockKind
    {
        /// <summary>
        /// None is zero, so a default value means the line meets no block.
        /// </summary>
        None,
        Outlet,
        Equipment,
    }

    /// <summary>
    /// A note three ways: stop and fix it, deal with it now, or something to come back to.
    /// </summary>
    public enum DuctCheckRank
    {
        /// <summary>A life-safety rule.</summary>
        LifeSafety,
        /// <summary>The drawing is wrong or unworkable and someone will have to fix it by hand.</summary>
        Build,
        /// <summary>A question someone should answer.</summary>
        Note,
    }
}

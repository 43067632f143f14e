namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// The answer to a license check. Allowed says whether the work goes ahead; Message is for the
    /// person asking, and it may be set even when Allowed is true (a trial warning).
    /// </summary>
    public sealed class LicenseResult
    {
        /// <summary>
        /// The constructor is private, so a result comes only from Allow or Deny.
        /// </summary>
        private LicenseResult(bool allowed, string message)
        {
            Allowed = allowed;
            Message = message;
        }

        public bool Allowed { get; }

        public string Message { get; }

        public static LicenseResult Allow(string message = null) => new LicenseResult(true, message);

        public static LicenseResult Deny(string message) => new LicenseResult(false, message);
    }

    /// <summary>Allows every command unconditionally. Tests, and anything that needs a harmless default check.</summary>
    public sealed class PermissiveLicenseCheck : ILicenseCheck
    {
        public LicenseResult Check(LicenseCheckPoint point, string feature) => LicenseResult.Allow();
    }

    /// <summary>
    /// The single licensing seam: the check licensed commands ask. It can be replaced, for example
    /// by a permissive check in tests.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// The default check is built at type initialization. Its service and status are built only
        /// at the first check. A replacement applies to every later check.
        /// </summary>
        public static ILicenseCheck Current { get; set; } = new FileLicenseCheck();
    }
}

namespace ZalveRix.Ui.Licensing;

/// <summary>
/// The process-wide licence check, a <see cref="FileLicenseCheck"/> unless replaced. The plugin's command points consult it.
/// </summary>
public static class License
{
    /// <summary>What the plugin points consult; replace it in a test.</summary>
    public static ILicenseCheck Current { get; set; } = new FileLicenseCheck();
}

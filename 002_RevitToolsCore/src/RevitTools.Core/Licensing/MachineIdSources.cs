namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// Where the licensing code finds this computer's MachineGuid, so that hosts and tests can
    /// supply their own source.
    /// </summary>
    public static class MachineIdSources
    {
        /// <summary>
        /// The source used when the caller does not give one. The default reports the register as
        /// unavailable; a host replaces it with the real Windows source.
        /// </summary>
        public static IMachineIdSource Default { get; set; } = new FixedMachineId(null);
    }
}

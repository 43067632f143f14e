namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// A known MachineGuid. Tests, and anything else that needs a repeatable machine id.
    /// A null value stands for "register unavailable", which makes ThisComputer.Read report Unknown.
    /// </summary>
    public sealed class FixedMachineId : IMachineIdSource
    {
        private readonly string _value;

        public FixedMachineId(string value)
        {
            // Null and blank values are kept as given. ThisComputer.Read turns either into
            // Unknown.
            _value = value;
        }

        public string ReadMachineGuid() => _value;
    }
}

namespace ZalveRix.Core.Licensing
{
    // A machine id fixed in advance.
    public sealed class FixedMachineId : IMachineIdSource
    {
        private readonly string _value;
        public FixedMachineId(string value) { _value = value; }
        public string ReadMachineGuid() { return _value; }
    }

    public static class MachineIdSources
    {
        // The machine id source in use; it reports nothing until replaced.
        public static IMachineIdSource Default
        {
            get;
            // Starts as a FixedMachineId holding null, so ThisComputer.Read reports Unknown until
            // this is set.
            set;
        } = new FixedMachineId(null);
    }
}

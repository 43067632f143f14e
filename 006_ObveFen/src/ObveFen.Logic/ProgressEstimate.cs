namespace ObveFen.Logic
{
    /// <summary>Drives the bar from seeing the engine itself: a tenth before its work starts, one step per component it announces, all of it once it is done.</summary>
    public sealed class ProgressEstimate
    {
        private readonly int _total;
        private int _done;
        private bool _complete;

        public ProgressEstimate(int components)
        {
            // Zero or fewer components count as one, so Fraction never divides by zero.
            _total = System.Math.Max(1, components);
        }

        public void See(string line)
        {
            // Extra "Installed " lines stop at the total.
            if (line.StartsWith("Installed ", System.StringComparison.Ordinal)) _done = System.Math.Min(_total, _done + 1);
            if (line.EndsWith("Done.", System.StringComparison.Ordinal)) _done = _total;
        }

        /// <summary>
        /// With 4 components and 2 installed: 0.10 + 0.85 × 2 / 4 = 0.525. "Done." gives 0.95. Only
        /// Complete reaches 1.0.
        /// </summary>
        public double Fraction => _complete ? 1.0 : 0.10 + 0.85 * _done / _total;

        public void Complete() => _complete = true;
    }
}

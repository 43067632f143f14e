/*
 * Describes the model for viewport alignment: its name, two flags and a selected item id, which
 * stays 0 unless set.
 */
namespace RevitTools.Ui.Hosting
{
    public sealed class ViewportAlignSetup
    {
        public string ModelName { get; set; } = string.Empty;
        public bool Workshared { get; set; }
        public bool NativeSavedPositions { get; set; }
        public long SelectedItemId { get; set; }
    }
}

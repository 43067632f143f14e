using System;
using System.Globalization;
using System.IO;
using ZalveRix.Core.Ribbon;

namespace ZalveRix.Core.PlumbingIso
{
    // Whether a fixture is drawn with the firm's paired blocks or with its own
    // symbol, and which pairs file holds those blocks.
    public sealed class SymbolChoice
    {
        public const string ModeKey = "isoSymbols";
        public const string FileKey = "isoSymbolsFile";

        // True: the paired firm blocks are drawn. False: the built-in symbols
        // are.
        public bool FirmBlocks { get; set; }

        public string PairsFile { get; set; } = string.Empty;

        public bool HasFile { get { return PairsFile.Trim().Length > 0; } }

        public static SymbolChoice From(KeyValueText kv)
        {
            SymbolChoice choice = new SymbolChoice();
            // With no settings, the built-in symbols are used and there is no pairs file.
            if (kv == null)
            {
                return choice;
            }
            choice.PairsFile = (kv.Get(FileKey) ?? string.Empty).Trim();
            // The mode is compared lower-cased, so "FIRM" counts. Any other saved mode, such as
            // "trap", means built-in symbols even when a file is set.
            string mode = (kv.Get(ModeKey) ?? string.Empty).Trim().ToLowerInvariant();

            // With no mode saved, a pairs file on its own means firm blocks.
            choice.FirmBlocks = mode == "firm" || (mode.Length == 0 && choice.HasFile);
            return choice;
        }

        public void To(KeyValueText kv)
        {
            if (kv == null)
            {
                throw new ArgumentNullException("kv");
            }
            // A mode is always written, so settings saved here never reach the file-only fallback
            // when read back. False is saved as "trap".
            kv.Set(ModeKey, FirmBlocks ? "firm" : "trap");
            kv.Set(FileKey, PairsFile ?? string.Empty);
        }

        public SymbolChoice Clone()
        {
            return new SymbolChoice { FirmBlocks = FirmBlocks, PairsFile = PairsFile };
        }

        public string FileName
        {
            get { return HasFile ? Path.GetFileName(PairsFile) : string.Empty; }
        }

        internal static string Number(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }
    }
}

using System.Collections.Generic;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>What one Make the Sheet Set run did: the sheets by outcome, or the problem that stopped it before any.</summary>
    public sealed class SheetSetResult
    {
        public string Folder { get; set; } = string.Empty;

        /// <summary>Why nothing was made, or null.</summary>
        public string Problem { get; set; }

        /// <summary>Where the replaced files were backed up, or null when none was replaced.</summary>
        public string BackupFolder { get; set; }

        /// <summary>How the title block was filled, or null.</summary>
        public string TitleBlock { get; set; }

        public List<string> Made { get; } = new List<string>();
        public List<string> Replaced { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();
        public List<string> Failed { get; } = new List<string>();
        public List<string> TitleNotFilled { get; } = new List<string>();

        /// <summary>Backgrounds on another drive, attached by their full path.</summary>
        public List<string> FullPaths { get; } = new List<string>();

        public int RelativeBackgrounds { get; set; }
    }
}

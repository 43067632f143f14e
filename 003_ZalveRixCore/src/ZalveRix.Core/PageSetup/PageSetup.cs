using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.PageSetup
{
    // What one named page setup says. This is the part of a drawing that is worth copying file to
    // file, not the whole drawing: it is small, and it is the part a firm wants many drawings alike in.
    public sealed class PageSetupInfo
    {
        public string Name { get; set; } = string.Empty;

        // The printer, the paper, the plot style, the scale by name, and the area to plot, which
        // between them are what a page setup changes.
        public string Printer { get; set; } = string.Empty;
        public string Paper { get; set; } = string.Empty;
        public string PlotStyle { get; set; } = string.Empty;
        public string Scale { get; set; } = string.Empty;
        public string PlotArea { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        // Blank for a setup read out of this drawing. Else how the file it copies from is known in a
        // list, so the list can say where a result came from.
        public string SourceFile { get; set; } = string.Empty;
        public bool FromThisDrawing => SourceFile.Length == 0;
        public string ComesFrom => FromThisDrawing
            ? "This drawing"
            : SourceFile.Substring(System.Math.Max(SourceFile.LastIndexOf('\\'), SourceFile.LastIndexOf('/')) + 1);
    }

    // A layout, and the page setup it is using. One layout per row, because that is how the list
    // shows them and a drawing needs more than one page setup.
    public sealed class LayoutSetupInfo
    {
        // A layout's tab order, so the list follows the tabs and not the order the layouts were saved in.
        public int TabOrder { get; set; }
        public string Name { get; set; } = string.Empty;

        // Blank if the layout has none.
        public string SetupName { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
    }

    // Everything read out of a drawing, and whether there is anything to read it from.
    public sealed class DrawingSetupRead
    {
        public List<PageSetupInfo> Setups { get; } = new List<PageSetupInfo>();
        public List<LayoutSetupInfo> Layouts { get; } = new List<LayoutSetupInfo>();
        public string Problem { get; set; }

        public PageSetupInfo Setup(string name) =>
            Setups.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
    }

#if PAGESETUPSTATUS_COPY // duplicate of PageSetupStatus: the copy in IPageSetupDrawingAccess.cs, which PageSetupPlanner sets, is built
    // One page setup, with whether it still needs to be applied to the drawing it lives in.
    public enum PageSetupStatus
    {
        Ready, WillReplace, AlreadySame, NoSetup, TooNew, Problem, Unchecked,
        ReadOnly,
        OpenInAutoCad,
        Locked,
        Ambiguous,
        Modified,
    }
#endif

    // One layout in one drawing: what it would become, and whether that is worth doing.
    public sealed class PageSetupRow
    {
        public string Path { get; set; } = string.Empty;
        public bool IsCurrent { get; set; }

        // Shortened to the file alone in the list. A drawing's layouts follow it, so that is also the
        // drawing the row belongs to.
        public string FileName => Path.Substring(System.Math.Max(Path.LastIndexOf('\\'), Path.LastIndexOf('/')) + 1);

        public string Layout { get; set; } = string.Empty;
        public string Stamp { get; set; } = string.Empty;
        public string Now { get; set; } = string.Empty;
        public string After { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public PageSetupStatus Status { get; set; }
        public bool Ticked { get; set; }

        public bool IsReady => Ticked && (Status == PageSetupStatus.WillChange || Status == PageSetupStatus.WillReplace);

        public bool NeedsAttention => Ticked && !IsReady
            && Status != PageSetupStatus.AlreadySame && Status != PageSetupStatus.NoSetup;
    }

    // What a page-setup run would do, before it does it. Built once, drawn as many times as the list
    // is drawn, so "N want a change" and the button under it can never disagree.
    public sealed class PageSetupPlan
    {
        public PageSetupInfo Setup { get; set; }
        public List<PageSetupRow> Rows { get; } = new List<PageSetupRow>();

        public int ReadyCount => Rows.Count(r => r.IsReady);

        // A drawing with two ticked layouts that both need the setup is one drawing, not two.
        public int ReadyDrawings => Rows.Where(r => r.IsReady).Select(r => r.Path)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).Count();

        public int SameCount => Rows.Count(r => r.Ticked && r.Status == PageSetupStatus.AlreadySame);
        public int AttentionCount => Rows.Count(r => r.NeedsAttention);

        // Every ticked layout, whatever happened to it.
        public int TickedCount => Rows.Count(r => r.Ticked && r.Layout.Length > 0);
        public int LayoutCount => Rows.Count(r => r.Layout.Length > 0);

        public List<string> Replaces { get; } = new List<string>();

        // Apply is worth pressing when something will change, and either nothing needs attention or
        // Skip problem drawings is ticked.
        public bool CanApply(bool skipProblems) => Setup != null && ReadyCount > 0 && (skipProblems || AttentionCount == 0);

        public string Summary(bool skipProblems)
        {
            if (Setup == null) return "Choose the page setup to use.";
            if (TickedCount == 0) return "Tick the layouts to change.";
            // All that was ticked already has the setup: there is nothing to wait for, only the
            // reason to say so once and stop.
            if (ReadyCount == 0 && AttentionCount == 0)
                return "Every ticked layout already has " + Setup.Name + ".";
            string head = "Each drawing is backed up before it changes.";
            if (AttentionCount > 0)
            {
                int drawings = Rows.Where(r => r.NeedsAttention)
                    .Select(r => r.Path).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
                head += " " + (drawings == 1 ? "1 drawing needs" : drawings + " drawings need")
                    + " attention" + (skipProblems ? " and will be skipped" : string.Empty)
                    + " (" + PageSetupText.Problems(this) + ")."
                    + (skipProblems ? string.Empty : ((drawings == 1 ? " Fix it" : " Fix them") + ", or tick Skip problem drawings."));
            }
            return head;
        }
    }

    // One drawing, read in one read, with whether a person had it open, whether the file is
    // read-only, and whether it was locked.
    public sealed class PageSetupFileState
    {
        public string Path { get; set; } = string.Empty;
        public bool Exists { get; set; } = true;

        public string Stamp { get; set; } = string.Empty;
        public bool IsCurrent { get; set; }
        public bool ReadOnly { get; set; }
        public bool OpenInAutoCad { get; set; }
        public bool Locked { get; set; }
        public DrawingSetupRead Read { get; set; }
    }

    // Which drawings and layouts a page-setup run is wanted for, held by the dialog until Apply.
    public sealed class PageSetupJob
    {
        // The drawing the command runs in; Add leaves it out.
        public string CurrentPath { get; }

        public PageSetupInfo Setup { get; set; }
        public List<PageSetupInfo> Imported { get; } = new List<PageSetupInfo>();
        public string ImportedFrom { get; set; } = string.Empty;
        public List<string> Files { get; } = new List<string>();
        private readonly System.Collections.Generic.HashSet<string> _unticked =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public PageSetupJob(string currentPath) => CurrentPath = currentPath ?? string.Empty;

        public int Add(System.Collections.Generic.IEnumerable<string> paths)
        {
            int added = 0;
            foreach (string p in paths)
            {
                if (string.IsNullOrWhiteSpace(p) || string.Equals(p, CurrentPath, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Files.Any(f => string.Equals(f, p, System.StringComparison.OrdinalIgnoreCase)))
                    continue;
                Files.Add(p);
                added++;
            }
            return added;
        }

        public bool Remove(string path)
        {
            int i = Files.FindIndex(f => string.Equals(f, path, System.StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            Files.RemoveAt(i);
            return true;
        }

        public bool IsTicked(string path, string layout) => !_unticked.Contains(Key(path, layout));
        public void SetTicked(string path, string layout, bool ticked)
        {
            if (ticked) _unticked.Remove(Key(path, layout));
            else _unticked.Add(Key(path, layout));
        }
        public void TickAll() => _unticked.Clear();

        public void UntickAll(System.Collections.Generic.IEnumerable<PageSetupFileState> states)
        {
            foreach (var state in states)
                foreach (var l in state.Read?.Layouts ?? new List<LayoutSetupInfo>())
                    _unticked.Add(Key(state.Path, l.Name));
        }

        private static string Key(string path, string layout) => path + "|" + layout;
    }
}

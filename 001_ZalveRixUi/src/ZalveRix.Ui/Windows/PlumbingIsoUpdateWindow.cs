/*
 * Asks the user to confirm redrawing an existing diagram. It shows a heading built from the
 * source's kind, floors and plot scale, then pill rows for the pipe and fixture changes in diff,
 * built with PlumbingIsoReportWindow.Row. The Cancel and Update buttons set Confirmed before they
 * set DialogResult, and the caller reads Confirmed after the dialog closes.
 */
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalveRix.Ui.Windows
{
    // Asks before a diagram is changed, naming what was picked and what
    // changed since it was drawn.
    public sealed class PlumbingIsoUpdateWindow : SetwiseWindow
    {
        /// <summary>
        /// False unless Update was clicked; Cancel sets it false explicitly.
        /// </summary>
        public bool Confirmed { get; private set; }

        // What scale the diagram was drawn at, next to its changes.
        public PlumbingIsoUpdateWindow(nint owner, IsoSource source, IsoDiff diff)
            : base(owner, "Update a diagram", "Click a diagram the tool drew. It is drawn again from the same area, floors and settings.", IconKind.PlumbingIso)
        {
            // Both are needed for the heading and rows below; the base call does not use either
            // one.
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (diff == null) throw new ArgumentNullException(nameof(diff));
            UseOnePane();
            SizeToContent = SizeToContent.Height;
            Width = 540;

            var stack = new StackPanel();
            // Floor names go into the heading only when there is more than one floor; with a
            // single floor, an empty list is passed.
            var floors = source.Floors.Count > 1 ? source.Floors.Select(f => f.Name) : Enumerable.Empty<string>();
            stack.Children.Add(new TextBlock
            {
                Text = IsoText.UpdateHeading(source.Kind, floors, IsoLabels.Scale(source.PlotScale).Name),
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            });

            // Same is always shown, even when it is zero; Changed, New and Gone appear only when
            // above zero, with Gone in the Bad brush.
            stack.Children.Add(PlumbingIsoReportWindow.Row("Same", Theme.Good,
                IsoText.Count(diff.Same, "pipe")));
            if (diff.Changed > 0) stack.Children.Add(PlumbingIsoReportWindow.Row("Changed", Theme.Warning,
                IsoText.Count(diff.Changed, "pipe") + " with another size"));
            if (diff.New > 0) stack.Children.Add(PlumbingIsoReportWindow.Row("New", Theme.Warning, IsoText.Count(diff.New, "pipe")));
            if (diff.Gone > 0) stack.Children.Add(PlumbingIsoReportWindow.Row("Gone", Theme.Bad, IsoText.Count(diff.Gone, "pipe")));

            string fixtures = IsoText.FixtureChanges(diff);
            // An empty fixture summary means no Fixtures row is added.
            if (fixtures.Length > 0) stack.Children.Add(PlumbingIsoReportWindow.Row("Fixtures", Theme.Warning, fixtures));

            // Added alongside the Same row when diff.Nothing holds, to explain that Update still
            // redraws the diagram.
            if (diff.Nothing) stack.Children.Add(PlumbingIsoReportWindow.Row("No change", Theme.Good,
                "Nothing changed in the plan since this diagram was drawn. Update draws it again anyway, with the current label settings."));

            var content = new StackPanel();
            content.Children.Add(Theme.Card(stack));
            var hint = Theme.Hint(
                "The new diagram goes in the same place. Notes, clouds and leaders you added near it are not part of the diagram and stay where they are; check them against the new one.");
            hint.Margin = new Thickness(0, 12, 0, 0);
            hint.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(hint);
            SetMain(content);

            // Cancel is the cancel button and leaves Confirmed false; Update is the default button
            // and sets it true.
            AddButton("Cancel", (s, e) => { Confirmed = false; DialogResult = false; }, isDefault: false, isCancel: true);
            AddButton("Update", (s, e) => { Confirmed = true; DialogResult = true; }, isDefault: true);
        }
    }
}

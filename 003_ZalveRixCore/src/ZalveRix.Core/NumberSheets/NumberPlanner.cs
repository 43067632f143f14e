using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Finds the number under each pick on every file, and decides what changes on each sheet.
    /// Pure: it reads reports that were already read, and writes nothing.
    /// </summary>
    public static class NumberPlanner
    {
        /// <summary>How close a text must sit to the picked spot, in drawing units.</summary>
        public const double Tolerance = 0.5;

        /// <summary>How close a text must be to count as the exact pick: as a share of the height, and as a distance.</summary>
        public const double ExactTolerance = 0.05;

        /// <summary>Where to write the numbers on one sheet's layout.</summary>
        public static SheetTextPick OnSheet(SheetTextPick pick, TitleBlockInsert tb)
        {
            // The pick is stored in the titleblock's own units. This moves it onto the sheet, and
            // the height scales with the titleblock: a 2.5 pick on a titleblock with LengthScale 4
            // looks for height 10.
            var (x, y) = tb.ToSheet(pick.X, pick.Y);
            return new SheetTextPick
            {
                Layout = pick.Layout,
                Layer = pick.Layer,
                Kind = pick.Kind,
                X = x,
                Y = y,
                Height = pick.Height * tb.LengthScale,
                File = pick.File
            };
        }

        /// <summary>
        /// The result of looking for one spot. Status is Ready only when Text and Digits describe a
        /// single usable number.
        /// </summary>
        public sealed class Match
        {
            public SheetStatus Status { get; set; }
            public TextCandidate Text { get; set; }
            /// <summary>The number that is there now, for the preview.</summary>
            public string Digits { get; set; } = string.Empty;
            public string Digits2 { get; set; } = string.Empty;
            public string Detail { get; set; } = string.Empty;
        }

        /// <summary>Ready when exactly one number text is under the picked spot.</summary>
        public static Match Find(IReadOnlyList<TextCandidate> candidates, SheetTextPick pick, bool forY)
        {
            // Each failure is reported against the axis searched, so the preview can say whether X
            // or Y is the problem.
            var notFound = forY ? SheetStatus.NoY : SheetStatus.NoX;
            var unclear = forY ? SheetStatus.MultipleY : SheetStatus.MultipleX;
            var notOneNumber = forY ? SheetStatus.YNotOneNumber : SheetStatus.XNotOneNumber;

            // Same layer, the same kind and about the same height as the picked text, close to the spot.
            var near = candidates
                .Where(c => string.Equals(c.Layer, pick.Layer, StringComparison.OrdinalIgnoreCase) && c.Kind == pick.Kind)
                .Where(c => pick.Height <= 0 || c.Height <= 0 || Math.Abs(c.Height - pick.Height) <= pick.Height * ExactTolerance + 1e-6)
                .Where(c => Distance(c, pick) <= Tolerance)
                .ToList();

            if (near.Count == 0)
            {
                return new Match { Status = notFound };
            }

            // The closer ring is ExactTolerance itself as a distance. If none or several texts
            // fall inside it, the spot stays unclear rather than being guessed.
            if (near.Count > 1)
            {
                // The drawing has numbers closer together than the tolerance. Narrow it by the pick first.
                var exact = near.Where(c => Distance(c, pick) <= ExactTolerance).ToList();
                if (exact.Count == 1)
                {
                    near = exact;
                }
                else
                {
                    return new Match
                    {
                        Status = unclear,
                        Detail = near.Count + " texts on layer " + pick.Layer + " near the picked spot: " +
                                 string.Join(", ", near.Take(4).Select(c => "\"" + Shorten(NumberText.Find(c.Contents, c.Kind == SheetTextKind.MultiLine).Count > 0 ? c.Contents : c.Contents) + "\""))
                    };
                }
            }

            var text = near[0];
            // The text is still returned, so the preview can point at it even though it is not
            // used.
            if (text.LayerOffOrFrozen)
            {
                return new Match { Status = SheetStatus.LayerOff, Text = text };
            }

            var runs = NumberText.Find(text.Contents, text.Kind == SheetTextKind.MultiLine);
            // Exactly one run that parses as an int. A placeholder such as X or # does not parse,
            // so it is reported here as not one number.
            if (!runs.IsSingle || NumberText.ToNumber(runs.Value) == null)
            {
                return new Match { Status = notOneNumber, Text = text };
            }

            // Digits keeps the text as written, so "007" shows as "007" in the preview.
            return new Match { Status = SheetStatus.Ready, Text = text, Digits = runs.Value };
        }

        /// <summary>Builds the preview table: one row per file, in the order they were picked.</summary>
        public static NumberPlan Plan(NumberSet set, IReadOnlyList<SheetFileState> files)
        {
            // AddMissing is always true here, so a spot with no text can become a new text in
            // EditsFor. Y's look falls back to X's when Y has none.
            var plan = new NumberPlan
            {
                XOnly = set.XOnly,
                AddMissing = true,
                Combined = set.UsesCombined,
                Look = set.Look,
                YLook = set.YLook.IsSet ? set.YLook : set.Look,
                XSpot = set.X,
                YSpot = set.Y
            };

            // Paths are compared without case, so "A-101.dwg" and "a-101.DWG" count as the same
            // drawing.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                // Numbers follow the picked order: with StartAt 1, the third file gets 3. A row
                // that fails still keeps its place, so the files after it do not shift.
                var row = new SheetRow
                {
                    Position = set.StartAt + i,
                    Path = f.Path,
                    XAfter = set.StartAt + i,
                    YAfter = set.XOnly ? 0 : set.Total,
                    Stamp = f.Stamp
                };
                plan.Rows.Add(row);

                // The checks run in this order and the first one that fails sets the status, so a
                // row shows only one problem.
                if (!seen.Add(f.Path))
                {
                    row.Status = SheetStatus.Duplicate; // The same drawing twice would take two numbers.
                }
                else if (!f.Exists)
                {
                    row.Status = SheetStatus.NotFound;
                }
                else if (f.OpenInAutoCad)
                {
                    row.Status = SheetStatus.OpenInAutoCad;
                    row.Detail = ToolOpenedDrawings.OpenDetail(f.OpenedBy);
                }
                else if (f.Locked)
                {
                    row.Status = SheetStatus.Locked;
                }
                else if (f.ReadOnly)
                {
                    row.Status = SheetStatus.ReadOnly;
                }
                else
                {
                    // The read report is only looked at once the file itself can be written.
                    var read = f.Read;
                    if (read == null || read.Problem != null)
                    {
                        row.Status = SheetStatus.Unreadable;
                    }
                    else if (!read.LayoutFound)
                    {
                        row.Status = SheetStatus.LayoutNotFound;
                    }
                    else
                    {
                        row.Layout = read.LayoutName;
                        PlanSpots(set, read, row);
                    }
                }
            }

            return plan;
        }

        /// <summary>
        /// Finds both spots on one sheet's number layout and fixes where they go.
        /// Two picks must never both point at the same text.
        /// </summary>
        private static void PlanSpots(NumberSet set, SheetLayoutRead read, SheetRow row)
        {
            // These are set before any early return, so a failed row still carries them into the
            // preview.
            row.AddMode = true;
            row.NoTitleBlock = read.BlockCount == 0;
            row.Combined = set.UsesCombined;

            var x = set.X;
            var y = set.Y;

            // A pick made on the titleblock follows that titleblock on each sheet.
            // Picks anywhere else are the same spot on every file.
            if (set.X.InTitleBlock || (set.NeedsY && set.Y.InTitleBlock))
            {
                var tb = read.TitleBlock;
                if (tb == null)
                {
                    row.Status = SheetStatus.TitleBlockNotFound;
                    // Names the sample file whose titleblock pick could not be followed, X's
                    // first.
                    row.Detail = System.IO.Path.GetFileName(set.X.InTitleBlock ? set.X.File : set.Y.File);
                    return;
                }

                if (set.X.InTitleBlock)
                {
                    x = OnSheet(set.X, tb);
                }

                if (set.Y.InTitleBlock)
                {
                    y = OnSheet(set.Y, tb);
                }

                row.HeightScale = tb.LengthScale;
                row.Rotation = tb.Rotation;
            }

            // Stored before the search, because a new text is placed at exactly these points.
            row.XAt = (x.X, x.Y);
            row.YAt = (y.X, y.Y);

            // Only X can be the combined text that holds both numbers, so Y is always searched for
            // as a text of its own.
            var xm = SpotFinder.Find(read.Texts, x, false, set.UsesCombined);
            if (xm.Status != SheetStatus.Ready)
            {
                row.Status = xm.Status;
                row.Detail = xm.Detail;
                return;
            }

            // Ready with no text means the spot is empty. A new number can only go there when the
            // look of a number is known.
            if (xm.Text == null)
            {
                if (!set.Look.IsSet)
                {
                    row.Status = SheetStatus.NoX;
                    row.Detail = "pick X again so the tool knows the look of a new number";
                    // Y is still noted so Remove numbers can find it on this sheet.
                    FindYText(set, read, y, row);
                    return;
                }

                row.XNew = true;
            }
            else
            {
                row.XHandle = xm.Text.Handle;
                row.XKind = xm.Text.Kind;
                row.XNow = xm.Digits;
                if (set.UsesCombined)
                {
                    row.YNow = xm.Digits2;
                }
            }

            if (set.NeedsY)
            {
                var ym = SpotFinder.Find(read.Texts, y, true, false);
                if (ym.Status != SheetStatus.Ready)
                {
                    row.Status = ym.Status;
                    row.Detail = ym.Detail;
                    return;
                }

                if (ym.Text == null)
                {
                    // A new Y takes Y's own look, or X's when Y has none.
                    if (!set.YLook.IsSet && !set.Look.IsSet)
                    {
                        row.Status = SheetStatus.NoY;
                        row.Detail = "pick Y again so the tool knows the look of a new number";
                        return;
                    }

                    row.YNew = true;
                }
                else
                {
                    row.YHandle = ym.Text.Handle;
                    row.YKind = ym.Text.Kind;
                    row.YNow = ym.Digits;
                    if (string.Equals(row.XHandle, row.YHandle, StringComparison.Ordinal))
                    {
                        // Two picks that landed on the same text would put one number on both.
                        row.Status = SheetStatus.YNotOneNumber;
                        row.Detail = "X and Y found the same text";
                        return;
                    }
                }
            }

            row.Status = SheetStatus.Ready;
        }

        /// <summary>Plan for Remove numbers: every sheet that has one of the picked spots loses it.</summary>
        public static NumberPlan PlanRemoval(NumberSet set, IReadOnlyList<SheetFileState> files, bool withY)
        {
            // Remove numbers finds the texts the same way Add does.
            var plan = Plan(set, files);
            foreach (var row in plan.Rows)
            {
                // Only a found text has a handle to remove.
                var any = row.XHandle.Length > 0 || (withY && row.YHandle.Length > 0);
                // Rows that failed for any other reason, such as Duplicate, Locked or NotFound,
                // keep their status and are not touched.
                if (row.IsReady || row.Status == SheetStatus.NoX || row.Status == SheetStatus.NoY || row.XHandle.Length > 0)
                {
                    row.Remove = true;
                    row.RemoveY = withY;
                    row.Status = any ? SheetStatus.Ready : SheetStatus.NothingToRemove;
                    row.Detail = string.Empty;
                }
            }

            return plan;
        }

        /// <summary>Notes the Y text on a sheet whose X could not be used, so Remove numbers can still find it.</summary>
        private static void FindYText(NumberSet set, SheetLayoutRead read, SheetTextPick y, SheetRow row)
        {
            if (!set.NeedsY)
            {
                return;
            }

            var ym = SpotFinder.Find(read.Texts, y, true, false);
            if (ym.Status == SheetStatus.Ready && ym.Text != null)
            {
                row.YHandle = ym.Text.Handle;
                row.YKind = ym.Text.Kind;
                row.YNow = ym.Digits;
            }
        }

        private static double Distance(TextCandidate c, SheetTextPick p)
        {
            // Straight-line distance. dx 0.3 and dy 0.4 give exactly 0.5, which still counts as
            // close.
            var dx = c.X - p.X;
            var dy = c.Y - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static string Shorten(string text)
        {
            // Newlines become spaces so a multi-line text stays on one line of the message.
            return text.Length > 18 ? text.Substring(0, 18).Replace('\n', ' ') + "..." : text.Replace('\n', ' ');
        }
    }
}

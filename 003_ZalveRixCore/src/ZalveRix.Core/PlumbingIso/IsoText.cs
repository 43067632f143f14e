using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>The words the diagram writes. They live in one file so every other file uses the
    /// same line; the notes are plain statements of fact and never
    /// “should” or “must”, because the plan has to be changed by a person.</summary>
    public static class IsoText
    {
        public const string KeptInDrawing = "Kept in this drawing.";

        public const string TemperedLinetype = "CENTER";
        public const string TemperedWord = "tempered water";

        /// <summary>The words the diagram writes beside its level marks and its pipe ends:
        /// not to scale, roof, floor above and below, and “SEE CIVIL”.</summary>
        public const string NotToScale = "NOT TO SCALE";
        public const string RoofLevel = "ROOF";
        public const string FloorAbove = "FLOOR ABOVE";
        public const string FloorBelow = "FLOOR BELOW";
        /// <summary>
        /// Starts with a comma and a space so it is appended straight after the words before it.
        /// </summary>
        public const string SeeCivil = ", SEE CIVIL";

        /// <summary>The tag a cleanout gets when it has none of its own.</summary>
        public const string CodeCleanoutTag = "CO";
        /// <summary>“at a change of direction of the”, the first words of a note that places a
        /// cleanout at a turn.</summary>
        public const string AtBranchTurn = "at a change of direction of the ";
        /// <summary>“Code cleanouts (IPC 708)” and “Cleanouts”, the two headings the report
        /// lists the cleanouts under.</summary>
        public const string CodeCleanoutsLabel = "Code cleanouts (IPC 708)";
        public const string CleanoutsLabel = "Cleanouts";
        public const string RelabelLabel = "Relabeled";
        public const string StacksLabel = "Stacks";
        public const string RisersLabel = "Risers";

        // The words a cleanout note places it with: the turn a plumber rods into, the drain's exit
        // under the house, the base of a stack, the far end of the water closet branch.
        public const string AtDrainTurn = "at a change of direction of the building drain";
        public const string AtDrainExit = "where the building drain leaves";
        public const string AtStackBase = "at the base of the stack";
        public const string AtBatteryEnd = "at the upstream end of the water closet branch";

        public const string Title = "Plumbing Isometric";
        public const string Subtitle = "Draw a schematic isometric riser of the piping you select. The plan is not changed.";

        /// <summary>The layer the diagram is drawn on, and the layer for what never prints: these
        /// are their fixed names, this is the one place they are typed.</summary>
        public const string Layer = "P-ISOM";
        public const string NoPlotLayer = "P-ISOM-NPLT";

        /// <summary>The text style the diagram’s labels use.</summary>
        public const string TextStyle = "Setwise Iso";

        /// <summary>The word for the scale drop-down.</summary>
        public const string PlotScaleLabel = "Plot scale of the diagram";

        public const string LayersHint = "Only lines on these layers are read. Layers named like waste, soil, sanitary or vent (or cold, hot and hot water return) are ticked to start. AutoCAD MEP pipes are read by their system.";
        public const string RiserHint = "Every riser and drop is drawn this long. The diagram is schematic: not to scale up and down.";
        public const string NoLayers = "Tick at least one pipe layer, or click a pipe in the drawing to add its layer.";
        public const string BadRiser = "Type the riser length in feet, from 0.5 to 20, for example 3.";

        /// <summary>
        /// The prompts start with a newline so each begins on its own command line.
        /// </summary>
        public const string FirstCorner = "\nPlumbing Isometric: first corner of the area to draw: ";
        public const string OtherCorner = "\nOther corner: ";
        public const string PlacePrompt = "\nClick where the diagram's lower left corner goes: ";
        public const string PickPipe = "\nClick a pipe to add its layer: ";

        public const string NoSizeLabel = "No size found";
        public const string NoSizeDropsLabel = "Fixture connections with no size (no tag drawn)";
        public const string NoTagLabel = "No tag found";
        public const string NoTagInList = "a fixture with no tag";
        public const string NoBlockFixture = "a fixture with no block (its waste and vent end side by side; the plan may draw it with loose lines)";
        public const string GuessedTagLabel = "Tag guessed, check";
        public const string KeynotesNotReadLabel = "Keynotes not read";
        public const string KeynotesLabel = "Keynotes";
        public const string KeynoteNoList = "No keynote list was found in the drawing (a list under a KEYNOTES or SHEET NOTES heading).";
        public const string KeynoteConflict = "Two keynote lists in the drawing give it different notes.";

        /// <summary>The tail of the line a kept valve or the equipment leaves when its pipe end is
        /// also a fixture connection: the line before it names the part, and the end is drawn where
        /// the part is (an ends-with comparison tells a drawn part from a listed one).</summary>
        public const string PartEndSharedEnd = ". Drawn at that pipe end, check";

        /// <summary>The chip a listed part gets when it was drawn at a pipe end it shares with a
        /// fixture.</summary>
        public const string PartsDrawnCheckLabel = "Drawn, check";

        public const string UnderOneFoot = "under 1 ft";
        public const string ShowList = "Show the list";
        public const string HideList = "Hide the list";
        public const string PartsLabel = "Valves and equipment";
        public const string PartsListedLabel = "Not drawn, check";
        public const string StackToCheckLabel = "Riser to check";
        public const string PlanLeft = "left";
        public const string PlanRight = "right";
        public const string PlanTop = "top";
        public const string PlanBottom = "bottom";
        public const string CheckLabel = "Check";
        public const string ZoomToFixture = "Zoom to the fixture";
        /// <summary>
        /// Starts with a space so it follows a name directly.
        /// </summary>
        public const string Tagged = " (empty size tag in the diagram)";
        public const string EmptyTagsLabel = "Fill in sizes";
        /// <summary>
        /// This line types the layer name itself, so it does not follow a change to Layer.
        /// </summary>
        public const string OnLayerLine = "P-ISOM, grouped, so it moves as one";
        public const string ReportNote = "The diagram is ordinary lines and text: edit it like any drawing. Ctrl+Z takes it away.";

        public const string FloorsStep = "5  Floors";
        public const string ThisFloorOnly = "This floor only";
        public const string SeveralFloors = "Several floors, stacked into one riser";
        public const string FloorsHint = "Top of the list is the top floor. Click the same point on every floor (a column grid crossing), so stacks line up. Other drawings are read, never changed.";
        public const string SpacingLabel = "Floor to floor in the diagram (feet)";
        public const string SpacingHint = "Space added between floors in the diagram: schematic, not to scale.";
        public const string BadSpacing = "Type the floor to floor space in feet, from 1 to 100, for example 8.";
        public const string NeedTwoFloors = "Add at least two floors, or pick This floor only.";
        public const string PlaceRiser = "Place the riser...";
        public const string UpdateButton = "Update a diagram...";
        public const string UpdateTitle = "Update a diagram";
        public const string UpdateSubtitle = "Click a diagram the tool drew. It is drawn again from the same area, floors and settings.";
        public const string PickDiagram = "\nClick a diagram Plumbing Isometric drew: ";
        public const string NotADiagram = "That is not a diagram Plumbing Isometric drew, or it was drawn before Update existed. Nothing was changed. Draw it again with SWISO.";
        public const string UpdateNote = "The new diagram goes in the same place. Notes, clouds and leaders you added near it are not part of the diagram and stay where they are; check them against the new one.";
        public const string NothingChanged = "Nothing changed in the plan since this diagram was drawn. Update draws it again anyway, with the current label settings.";

        /// <summary>The linetype a line of the diagram is drawn with (empty for the continuous one).</summary>
        public static string LinetypeOf(PipeSystem system, IsoLineKind kind, bool tempered = false)
        {
            // Floor lines and leaders are settled before the tempered and system checks, so they
            // keep their linetype whatever pipe they belong to.
            if (kind == IsoLineKind.FloorLine) return "DASHDOT";
            if (kind == IsoLineKind.Leader) return string.Empty;
            // Tempered is tested before the switch so it overrides HIDDEN. The flag changes
            // nothing for any system but hot water.
            if (tempered && system == PipeSystem.HotWater) return TemperedLinetype;
            switch (system)
            {
                case PipeSystem.Vent: return "DASHED";
                case PipeSystem.HotWater: return "HIDDEN";
                case PipeSystem.HotWaterReturn: return "PHANTOM";
                // Cold water, waste and any other system draw continuous, which is given as the
                // empty linetype name.
                default: return string.Empty;
            }
        }

        /// <summary>A hot water size written as tempered water (“1/2" HW” becomes “1/2" TW”).</summary>
        public static string TemperedSize(string size)
        {
            // The comparison is ordinal, so only an upper case HW at the very end is replaced:
            // 1/2" HWR and 1/2" hw stay as they are.
            return size.EndsWith("HW", StringComparison.Ordinal)
                ? size.Substring(0, size.Length - 2) + "TW"
                : size;
        }

        public static string UntaggedFixtureName(string blockName)
        {
            // Null, empty and blank block names all get the generic wording; other names are
            // trimmed. UntaggedFixture reads blockName.Length, so it needs a non-null name.
            return string.IsNullOrWhiteSpace(blockName) ? "the fixture with no tag" : "block " + blockName.Trim();
        }

        public static string DiagramTitle(DiagramKind kind, string floor)
        {
            // A blank floor adds nothing. Otherwise the floor is trimmed and upper cased: "2nd
            // floor" gives "DOMESTIC WATER RISER DIAGRAM, 2ND FLOOR".
            return (kind == DiagramKind.WasteAndVent ? "WASTE AND VENT RISER DIAGRAM" : "DOMESTIC WATER RISER DIAGRAM")
                + (string.IsNullOrWhiteSpace(floor) ? string.Empty : ", " + floor.Trim().ToUpperInvariant());
        }

        /// <summary>The floor a note names (“2ND FLOOR”, “LEVEL 3”, “ROOF”), upper case, or null.</summary>
        public static string FloorNamed(string note)
        {
            // Only the first match is returned. An ordinal takes one or two digits and a floor
            // word; LEVEL or LVL takes up to three letters or digits, with or without a space.
            // Case is ignored in the match and the result is upper cased, so "2nd Floor" gives
            // "2ND FLOOR". A null note reads as empty and gives null.
            Match found = Regex.Match(note ?? string.Empty,
                @"\b(?:(?:[0-9]{1,2}(?:ST|ND|RD|TH)|FIRST|SECOND|THIRD|FOURTH|FIFTH|GROUND|MEZZANINE)\s+(?:FLOOR|FLR|LEVEL)|(?:LEVEL|LVL)\s*[0-9A-Z]{1,3}|ROOF)\b",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return found.Success ? found.Value.ToUpperInvariant() : null;
        }

        public static string CleanoutAdded(string where, string tag = CodeCleanoutTag)
        {
            return "Cleanout " + tag + " added " + where + " (IPC 708), check";
        }

        public static string NumberedCleanoutTag(int number)
        {
            // Invariant culture keeps the tag the same whatever culture the machine runs under.
            return "CO-" + number.ToString(CultureInfo.InvariantCulture);
        }

        public static string CleanoutToAdd(string where)
        {
            return "Cleanout required " + where + " (IPC 708): add one";
        }

        public static string CodeCleanoutStateWord(CodeCleanoutState state)
        {
            switch (state)
            {
                case CodeCleanoutState.Plan: return "on the plan";
                case CodeCleanoutState.Added: return "added";
                case CodeCleanoutState.Covered: return "covered by a cleanout upstream within 40 ft";
                case CodeCleanoutState.Listed: return "to add";
                // Every state not named above takes the fixture wording.
                default: return "met by the fixture, which comes off to rod the branch";
            }
        }

        public static string CleanoutsLine(System.Collections.Generic.IReadOnlyList<string> plan, int planNotDrawn, System.Collections.Generic.IReadOnlyList<string> added)
        {
            // The plan count and the added count are always written, even at 0; the not-drawn part
            // appears only above 0. Plan CO-1 and CO-2, 1 not drawn, and CO-3 added reads "2 from
            // the plan drawn (CO-1, CO-2); 1 on the plan not drawn, listed to check; 1 added by
            // the code rules (CO-3), each listed to check".
            string line = plan.Count.ToString(CultureInfo.InvariantCulture) + " from the plan drawn"
                + (plan.Count > 0 ? " (" + string.Join(", ", plan) + ")" : string.Empty);
            if (planNotDrawn > 0)
                line += "; " + planNotDrawn.ToString(CultureInfo.InvariantCulture) + " on the plan not drawn, listed to check";
            return line + "; " + added.Count.ToString(CultureInfo.InvariantCulture) + " added by the code rules"
                + (added.Count > 0 ? " (" + string.Join(", ", added) + "), each listed to check" : string.Empty);
        }

        public static string CodeCleanoutsLine(System.Collections.Generic.IReadOnlyList<string> places)
        {
            // With no places, this still reads "0 places: ".
            return Count(places.Count, "place") + ": " + string.Join("; ", places);
        }

        public static string RelabelLine(string from, string to, System.Collections.Generic.IReadOnlyList<string> valves)
        {
            // Only a new label ending in upper case TW gets the mixing valve tail. With no valves
            // named, it says "the mixing valve".
            string tail = to.EndsWith("TW", StringComparison.Ordinal)
                ? " past " + (valves.Count > 0 ? string.Join(" and ", valves) : "the mixing valve")
                    + ": tempered water, from the mixing valve to the fixtures it serves. Check"
                : ". Check";
            return "the plan's " + from + " is labeled " + to + tail;
        }

        public static string StacksLine(int n, bool water)
        {
            return Count(n, water ? "riser" : "stack") + " up or down off the diagram";
        }

        public static string CrossingLine(string front, string behind, string why)
        {
            // Two pipes of the same system read "another", so a cold pipe over a cold pipe does
            // not read "the cold pipe crosses the cold pipe".
            return "The " + front + " pipe crosses " + (front == behind ? "another " : "the ") + behind + " pipe "
                + why + " (the one behind drawn broken): check it reads clearly, or move one";
        }

        public static string CrossAtValve(string tag) { return "at " + tag + " (a valve)"; }

        public static string CrossAtEquipment(string tag) { return "at " + tag + " (equipment)"; }

        public static string CrossOnDropTo(string tag) { return "on the drop to " + tag; }

        public static string CrossAtLabel(string text)
        {
            // An empty label text means the size tag is empty, and it is named that way.
            return text.Length > 0 ? "at the label \"" + text + "\"" : "at an empty size tag";
        }

        public static string CrossBelowFixture(string tag) { return "just below the fixture connection of " + tag; }

        public static string SizeNotShown(string size, string shown)
        {
            return "The plan has " + size + " and " + shown + " on this pipe; " + shown + " is shown: check which is right";
        }

        public static string FalseJoint(string system, string otherSystem, string near)
        {
            return "A " + system + " pipe touches a " + otherSystem + " pipe on the diagram" + near
                + ", but the two are not joined on the plan. Move one of them so they do not read as joined";
        }

        public static string DownAgainstFall(string note)
        {
            return "\"" + note + "\" is at the upstream end of the building drain, against its fall to the sewer: check the plan (a stack from above?)";
        }

        public static string MixingNoCold(string tag) { return tag + ": the plan shows no cold water to it. Add its cold inlet, check"; }

        public static string MixingColdDrawn(string tag) { return tag + ": cold inlet drawn from the nearest cold water pipe, check"; }

        public static string HeaterNoShutoff(string tag) { return tag + ": shutoff valve on its cold water supply required, not on the plan: add"; }

        public static string HeaterNoRelief(string tag) { return tag + ": T&P relief valve and relief discharge required, not on the plan: add"; }

        public static string PumpNoIsolation(string tag) { return tag + ": no isolation valves on the plan. Add them if required"; }

        public static string NoArrestor(string where)
        {
            return "No water hammer arrestor on the flush valve branch" + where + ". Add one if required";
        }

        public static string LoopOpen(string near)
        {
            return "The hot water and the return both dead-end" + near + ": the recirculation loop is open on the plan. Close it or check";
        }

        /// <summary>The hint under the scale drop-down: the height and the font the labels print at.</summary>
        public static string PlotScaleHint(LabelStyle style)
        {
            return "The text is drawn to print " + IsoLabels.FormatHeight(style.PrintedHeightIn)
                + " inch " + style.Font + " at this scale. Change the font and size in Settings.";
        }

        /// <summary>The reason the OK button is greyed (null when it is not).</summary>
        public static string WhyGreyedOut(bool riserOk, bool hasLayers, string floorProblem)
        {
            // Only the first problem found is shown: the riser length, then the layers, then the
            // floors. An empty floor problem counts as none.
            if (!riserOk) return BadRiser;
            if (!hasLayers) return NoLayers;
            if (!string.IsNullOrEmpty(floorProblem)) return floorProblem;
            return null;
        }

        public static string NoPipes(DiagramKind kind)
        {
            return "No " + (kind == DiagramKind.WasteAndVent ? "waste or vent" : "domestic water")
                + " pipes were found in that area on the ticked layers. Check the pipe layers, or select a larger area.";
        }

        public static string Drawn(DiagramKind kind, int pipes, int fixtures)
        {
            return "Drawn: " + (kind == DiagramKind.WasteAndVent ? "waste and vent" : "domestic water")
                + ", " + Count(pipes, "pipe") + ", " + Count(fixtures, "fixture");
        }

        public static string LabeledLine(int labeled, int fixtures)
        {
            return Count(labeled, "pipe") + ", " + Count(fixtures, "fixture");
        }

        public static string UntaggedFixture(string blockName, bool tooClose)
        {
            return (blockName.Length > 0 ? "block " + blockName : "a fixture block")
                + (tooClose ? " (two fixtures were equally close to a tag)" : string.Empty);
        }

        public static string NoTagLine(System.Collections.Generic.IReadOnlyList<string> descriptions)
        {
            // A null list reads as none, and 0 takes the plural wording.
            int n = descriptions == null ? 0 : descriptions.Count;
            bool one = n == 1;
            return (one ? "1 fixture has no tag of its own" : n + " fixtures have no tag of their own")
                + " in the plan, so the diagram shows none for " + (one ? "it" : "them") + ": "
                + string.Join("; ", descriptions ?? new string[0])
                + ". Type " + (one ? "its tag" : "their tags") + " in the diagram, or tag "
                + (one ? "it" : "them") + " in the plan and update the diagram.";
        }

        public static string GuessedTag(string tag, string blockName, TagGuess guess)
        {
            string how;
            if (guess.Kind == TagGuessKind.Halfway)
                how = "the tag was halfway between two fixtures";
            else if (guess.Kind == TagGuessKind.NearerAnother)
                how = "the tag was nearer another fixture";
            else
                how = "the tag was " + Math.Max(1, Math.Round(guess.DistanceFt)).ToString("0", CultureInfo.InvariantCulture) + " ft away";
            return tag + " on " + (blockName.Length > 0 ? "block " + blockName : "a fixture block")
                + " (" + how + ")";
        }

        public static string GuessedTagLine(System.Collections.Generic.IReadOnlyList<string> descriptions)
        {
            int n = descriptions == null ? 0 : descriptions.Count;
            bool one = n == 1;
            return (one ? "1 tag was guessed, so check it" : n + " tags were guessed, so check them")
                + " on the diagram: " + string.Join("; ", descriptions ?? new string[0])
                + ". If " + (one ? "it is" : "one is") + " wrong, type the right tag in the diagram, "
                + "or move the tag nearer its fixture in the plan and update the diagram.";
        }

        /// <summary>“3 keynotes read from the keynote list”: the stacks, continuations and
        /// cleanouts the keynotes added.</summary>
        public static string KeynotesReadLine(int n)
        {
            return Count(n, "keynote") + " read from the keynote list (stacks, continuations, cleanouts)";
        }

        /// <summary>Where a keynote arrow points, so a number that matters is not left generic:
        /// “on a 2 inch waste main”, “at the end of a 3/4 inch hot water supply pipe”.</summary>
        public static string KeynoteWhere(string inches, string system, bool atEnd, bool atRiser = false)
        {
            // At the riser takes precedence over at the end. The inches text is written as given;
            // when it is empty, the system takes the word "pipe", so "" with "vent" gives "on a
            // vent pipe".
            return (atRiser ? "at the riser on a " : atEnd ? "at the end of a " : "on a ")
                + (inches.Length > 0 ? inches + " " + system : system + " pipe");
        }

        public static string KeynoteNotRead(string number, string where, string why)
            => "Keynote " + number + " " + where + ": not read, check. " + why;

        public static string KeynoteNotInList(string number)
            => "The keynote list has no note " + number + ".";

        public static string KeynoteNotUnderstood(string note)
            => "Its note \"" + note + "\" is not a stack, continuation or cleanout note, so nothing was drawn for it.";

        public static string KeynoteNoEnd(string note)
            => "Its note \"" + note + "\" was read, but no free pipe end or riser is near it.";

        /// <summary>A valve or part block the plan carries that is not one of the standard tag
        /// blocks. It is never drawn by guess (a wrong word in a riser sends somebody into the
        /// basement), so the list says which block to go and tag.</summary>
        public static string PartUnknown(string blockName, string system, string place = "")
        {
            // An empty block name leaves just "Symbol block".
            return "Symbol " + (blockName.Length > 0 ? "block " + blockName : "block") + " on a " + system
                + " pipe" + place + ": not known as a valve or equipment, not drawn. Tag it (V-1, CV-1) or draw it by hand";
        }

        /// <summary>A valve or part with no pipe of its system within reach: it is not drawn.</summary>
        public static string PartNotOnPipe(string part, string system, double reachFt, string place = "")
        {
            // "0.#" writes at most one decimal and no trailing zero: 3 gives "3 ft", 2.5 gives
            // "2.5 ft".
            return part + place + ": no " + system + " pipe within " + reachFt.ToString("0.#", CultureInfo.InvariantCulture)
                + " ft, not drawn";
        }

        public static string OnPipe(string size) { return ", on the " + size; }

        /// <summary>A kept valve or part whose pipe end is also a fixture connection: the fixture’s
        /// trap and vent take the end over, so the part is drawn at the end and the diagram checks it,
        /// and the list says so rather than calling it hidden in the elbow.</summary>
        public static string PartEndShared(string part, string system, string fixture)
        {
            // PartEndSharedEnd closes the line because PartsListedChip tells a drawn part by this
            // ending; nothing may follow it.
            return part + ": the " + system + " pipe end it takes also reaches " + fixture + PartEndSharedEnd;
        }

        /// <summary>The report line a listed part gets: the general chip, or the truth about the one
        /// case a part shares its pipe end with a fixture (PartEndSharedEnd, ends-with): it is drawn at
        /// that end anyway, and a line that said “not drawn” for it was wrong, so the chip and the
        /// detailed line agree.</summary>
        public static string PartsListedChip(string line)
        {
            // The chip is chosen by how the line ends, so PartEndShared has to keep
            // PartEndSharedEnd as its last words. Any text added after it turns the chip back to
            // "Not drawn, check". A null line reads as empty and gets that chip too.
            return (line ?? string.Empty).EndsWith(PartEndSharedEnd, StringComparison.Ordinal)
                ? PartsDrawnCheckLabel : PartsListedLabel;
        }

        /// <summary>A riser whose note is missing its size (a number with inch marks) or its floor or
        /// place, listed to check; null when the note names both.</summary>
        public static string StackToCheck(string system, string note)
        {
            // A null note reads as empty and is listed with neither a size nor a place.
            string n = note ?? string.Empty;
            // The inch mark is a double quote or two single quotes, after a digit and any spaces.
            // 3" and 3 '' are sized; 3 in is not.
            bool sized = System.Text.RegularExpressions.Regex.IsMatch(n, @"[0-9]\s*("""+ "|''" + @")");
            // A note counts as placed when any letter is left after removing three things: a size
            // with up to four letters after it (4" CI), the words UP, DN, DOWN, RISER and DROP,
            // and every non-letter. 3" DN leaves nothing, so it is listed as "no floor or place
            // named". 3" UP TO ROOF leaves TOROOF and passes.
            bool placed = System.Text.RegularExpressions.Regex.Replace(
                n.ToUpperInvariant(), @"[0-9/ .-]+\s*("""+ "|''" + @")\s*[A-Z]{0,4}\b|\b(UP|DN|DOWN|RISER|DROP)\b|[^A-Z]", string.Empty).Length > 0;
            if (sized && placed) return null;
            string missing = !sized && !placed ? "no size and no floor or place named" : !sized ? "no size" : "no floor or place named";
            return system + " riser \"" + n + "\": " + missing + ", check";
        }

        public static string PartsLine(int valves, int equipment)
        {
            return valves + " valve" + (valves == 1 ? string.Empty : "s") + " and "
                + equipment + " piece" + (equipment == 1 ? string.Empty : "s") + " of equipment drawn";
        }

        /// <summary>How far a place is along the drain from a named end.</summary>
        public static string AlongDrain(string feet, string from)
        {
            return ", " + feet + " along the drain from " + from;
        }

        public static string OneOf(int index, int count)
        {
            string suffix;
            int i = index + 1;
            // 11, 12 and 13 (and 111, 112, 113) take "th" before the last digit is looked at. The
            // index is zero based, so index 21 reads "the 22nd".
            if (i % 100 >= 11 && i % 100 <= 13) suffix = "th";
            else switch (i % 10)
            {
                case 1: suffix = "st"; break;
                case 2: suffix = "nd"; break;
                case 3: suffix = "rd"; break;
                default: suffix = "th"; break;
            }
            return " (the " + i.ToString(CultureInfo.InvariantCulture) + suffix + " of "
                + count.ToString(CultureInfo.InvariantCulture) + " from the left on the plan)";
        }

        public static string AtPipeEnd(string side, string size)
        {
            // A null or empty size falls back to "pipe".
            return ", at the " + side + " end of the " + (string.IsNullOrEmpty(size) ? "pipe" : size) + " on the plan";
        }

        public static string AtFixture(string tag, bool near = false)
        {
            return (near ? ", near " : ", at ") + tag;
        }

        public static string AtStack(string note, bool near = false, bool water = false)
        {
            return (near ? ", near the " : ", at the ")
                + (note.Length > 0 ? note + " " : string.Empty) + (water ? "riser" : "stack");
        }

        public static string OpenEnd(string system, string near, bool water = false)
        {
            // Only the exact lower case "vent" gets the vent wording. Any other system has its
            // first letter upper cased, so it cannot be empty. The water flag picks the
            // riser-and-part wording over the stack-and-cleanout wording.
            return system == "vent"
                ? "Vent runs on into open space (no fixture, VTR, vent up or note at its end)" + near + ": check the plan"
                : char.ToUpperInvariant(system[0]) + system.Substring(1)
                    + (water ? " pipe ends with no fixture, riser, part or note" : " pipe ends with no fixture, stack, cleanout or note")
                    + near + ": check the plan";
        }

        public static string NotVented(string who, string type)
        {
            return who + (type != null ? " (" + type + ")" : string.Empty) + ": not vented on the plan, check";
        }

        /// <summary>A cleanout whose tag is on no pipe of the diagram: it is listed in the report
        /// beside where it sits.</summary>
        public static string CleanoutNotDrawn(string tag, string near)
        {
            return tag + " is on no pipe of this diagram, so it is not drawn" + near + ": check";
        }

        public static string ChecksLine(int n)
        {
            return n + " place" + (n == 1 ? string.Empty : "s") + " to check on the diagram";
        }

        public static string EmptyTagsLine(int n)
        {
            // This sentence types the no-plot layer name itself, so it does not follow a change to
            // NoPlotLayer.
            return (n == 1 ? "1 main has" : n + " mains have") + " an empty size tag. "
                + "Double-click " + (n == 1 ? "it" : "one") + " and type the size. "
                + "The red dotted box around each tag is on layer P-ISOM-NPLT, which never prints, so it can stay; "
                + "freeze that layer to hide the boxes.";
        }

        /// <summary>A floor whose area and reference point are not picked yet.</summary>
        public static string FloorNotReady(string floor)
        {
            // An empty floor name asks for every floor.
            return "Pick the area and the reference point on " + (floor.Length > 0 ? floor : "every floor") + " first.";
        }

        /// <summary>A floor picked in another open drawing, typed into this one’s list, cannot be
        /// read here: the point belongs to another drawing’s geometry.</summary>
        public static string PickInOther(string file)
        {
            return "To pick on this floor, open " + file + " and run SWISO there. The floor list is shared between drawings.";
        }

        /// <summary>Told when the drawing of another floor in the list is open (“<paramref name="file"/> is
        /// open…”).</summary>
        public static string OpenedOther(string file)
        {
            return "Plumbing Isometric: " + file + " is open. Run SWISO there and use Pick area and Pick point on its row; the floor list is shared between drawings.";
        }

        public static string FloorAreaPrompt(string floor)
        {
            return "\nPlumbing Isometric, " + Display(floor) + ": first corner of the floor's area: ";
        }

        public static string FloorPointPrompt(string floor)
        {
            return "\nClick the reference point on " + Display(floor)
                + " (the same grid crossing on every floor): ";
        }

        public static string MissingDrawing(string file) => "The diagram was drawn from " + file + ", which cannot be found. Nothing was changed.";
        public static string UnreadableDrawing(string file, string why) => file + " could not be read (" + why + "). Nothing was changed.";
        public static string MixedUnits(string file)
            => file + " uses other drawing units than the drawing the riser goes in. Set the same units (UNITS) in both, then try again.";

        /// <summary>The heading a diagram goes out with when it is updated.</summary>
        public static string UpdateHeading(DiagramKind kind, System.Collections.Generic.IEnumerable<string> floors, string scale)
        {
            // Floors are joined with " and "; with none, the floor part is left out.
            string f = string.Join(" and ", floors);
            return (kind == DiagramKind.WasteAndVent ? "Waste and vent" : "Domestic water")
                + (f.Length > 0 ? ", " + f : string.Empty) + ", drawn at " + scale;
        }

        public static string FixtureChanges(IsoDiff diff)
        {
            var changes = new System.Collections.Generic.List<string>();
            if (diff.NewFixtures.Count > 0)
                changes.Add(Count(diff.NewFixtures.Count, "new fixture") + " (" + string.Join(", ", diff.NewFixtures) + ")");
            if (diff.GoneFixtures.Count > 0)
                changes.Add(Count(diff.GoneFixtures.Count, "fixture") + " gone (" + string.Join(", ", diff.GoneFixtures) + ")");
            // The result is empty when no fixture was added or gone.
            return string.Join("; ", changes);
        }

        private static string Display(string floor)
        {
            // An unnamed floor is called "this floor" in the prompts.
            return floor.Length > 0 ? floor : "this floor";
        }

        public static string Count(int n, string word)
        {
            // The word is singular only for exactly 1: "0 pipes", "1 pipe", "2 pipes". The plural
            // is a plain added "s", so the word has to form its plural that way.
            return n + " " + word + (n == 1 ? string.Empty : "s");
        }
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>pure, host-free axonometric for plumbing risers.</summary>
    public static partial class IsoBuilder
    {
        /// <summary>feet; a labelled branch in a group joins a named through row within this.</summary>
        public const double JoinToleranceFt = 0.3;
        /// <summary>a contained label defines its branch, so it names it; arm's reach, not the join tolerance.</summary>
        public const double LabelReachFt = 3.0;
        /// <summary>a fixture's own units are one vent apart.</summary>
        public const double FixtureReachFt = 1.0;
        /// <summary>a stacked riser is saying something about its own building, and a building is a few feet across.</summary>
        public const double StackNoteReachFt = 3.0;
        /// <summary>a vent reaches its own building to tie in, and no further: a riser is about its own stack, and the stack is a few feet across.</summary>
        public const double VentReachFt = 2.0;

        /// <summary>a plumber's eye turns past a right angle, not to one side of it; a pass through a room carries thirty.</summary>
        public const double BendCarryDegrees = 30.0;
        /// <summary>a turn a stub makes is a couple of feet, not the whole join tolerance: a point near a line is not the line.</summary>
        public const double ShortPieceFt = 1.0;
        /// <summary>a labelled leg is a branch, and a branch not six feet from the run it leaves is this building's too.</summary>
        public const double LegLabelFt = 4.0;
        /// <summary>
        /// Exact sine of thirty degrees: the share of each plan axis that Project turns into height
        /// on the sheet.
        /// </summary>
        private const double Sin30 = 0.5;

        /// <summary>degrees a vent piece may run off its run and still be that run's elbow, not a turn of its own.</summary>
        public const double SquareDegrees = 4.0;
        /// <summary>a connecting jog is a foot or two; a longer off-axis piece is a new leg, and a leg may throw a nipple line.</summary>
        public const double SquareMostFt = 0.75;
        /// <summary>The cross symbol reserves a 2ft riser gap below; a taller pack is still this run's cross.</summary>
        public const double UpRiserGapH = 2.0;
        /// <summary>A bundled riser run travels within this of every other; the vent run above it travels two and a half feet facing.</summary>
        public const double BundleFt = 2.5;
        /// <summary>A water rise this much above its level is bandaged in; the drops to the nearly level ones stay clear of line-work.</summary>
        public const double ReturnBelowH = 6.5;
        /// <summary>makes a vent's own building outweigh any other for a joint that both reach.</summary>
        internal const double JointCrossCost = 1000.0;
        /// <summary>an elbow's radius, so the lead, crossover, carry and return it joins each run from: less would draw the bend as a zigzag.</summary>
        public const double ArcPieceFt = 1.0;
        public const double CollapseStubFt = 1.5;

        /// <summary>A vent running back through a wet wall comes out this close behind the WC it serves, or the fixture's own reach, wider.</summary>
        public const double VentBehindFt = 1.0;

        /// <summary>Written this far from the housing it names.</summary>
        public const double NearFt = 20.0;
        /// <summary>A pipe that is this close to the point has reached it: a crossing named does not need reading down to the millimetre.</summary>
        public const double AtFt = 6.0;
        /// <summary>A hose bib's waste loop drops back to meet its own vent line; a loop's ends this short of each other are one line's two ends.</summary>
        public const double LoopEndsFt = 6.0;
        /// <summary>A part sits this far from the pipe it is a part of: a stop sits at its branch's own end, well clear of the main the run crosses.</summary>
        public const double PartNearFt = 8.0;
        /// <summary>make-up air lands this far from the vent it ties off: within it, they're one line.</summary>
        public const double MixingColdFt = 10.0;
        /// <summary>for the connections whose meeting point is the plan's own centre, not a tee.</summary>
        public const double FlushGroupFt = 12.0;
        /// <summary>a code cleanout sits where its code says: within this of the corner, call or drain it owns.</summary>
        public const double CodeCleanoutReachFt = 5.0;
        /// <summary>a corner with a code role still takes its own housing; within this there is no second corner about to be.</summary>
        public const double CleanoutApartFt = 10.0;
        /// <summary>a cleanout sits where maintenance runs to it: less than this past the level of the piece it closes off, it is the far end of that piece.</summary>
        public const double CleanoutRunFt = 40.0;
        /// <summary>Forced-air mixing condensate is not a heater drain; the heater tie stays beyond this reach.</summary>
        public const double MixingHeaterReachFt = 4.0;
        /// <summary>A cleanout or trap names the pipe it caps, or sits this close off it: a housing several feet down the next pipe is not a tap on the main it had reached.</summary>
        public const double CleanoutStubFt = 1.5;

        /// <summary>A label reads as a stacked riser when it carries no pipe size but names one (a DFU tally, a stack height, a scope note) — a fixture label is all size.</summary>
        public static bool IsStackNote(string text)
        {
            // A text that parses as a size is never a stack note, whatever words it also carries;
            // a null text is read as empty.
            return ParseSize(text) == null && StackWords.IsMatch(text ?? string.Empty);
        }

        /// <summary>The sized label's own reading: its nominal and its symbol's; a label without both yields null.</summary>
        public static string ParseSize(string text)
        {
            // Runs of whitespace become one space and the ends are trimmed, so SizeText sees one
            // spacing however the label was typed; a null text is read as empty.
            string flat = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            Match m = SizeText.Match(flat);
            if (!m.Success) return null;
            // The reading is the nominal, an inch mark, then the symbol upper-cased: groups n "4"
            // and s "sw" give 4"SW.
            return m.Groups["n"].Value.Trim() + "\"" + m.Groups["s"].Value.ToUpperInvariant();
        }

        /// <summary>The system a size's symbol names; an unknown or missing symbol yields null.</summary>
        public static PipeSystem? SystemOfSize(string size)
        {
            // Everything before the first letter goes, so 4"SW gives "SW" and 3/4"cw gives "CW";
            // upper-casing makes the match case-blind.
            string suffix = Regex.Replace(size ?? string.Empty, @"^[^A-Za-z]*", string.Empty).ToUpperInvariant();
            switch (suffix)
            {
                case "SW":
                case "SAN":
                case "S":
                case "W":
                    return PipeSystem.Waste;
                case "VTR":
                case "V":
                    return PipeSystem.Vent;
                case "CW":
                case "DCW":
                    return PipeSystem.ColdWater;
                case "HW":
                case "DHW":
                    return PipeSystem.HotWater;
                case "HWR":
                case "HWC":
                case "DHWR":
                    return PipeSystem.HotWaterReturn;
                // An empty or unknown suffix gives null, and the label matcher in SketchOf then
                // lets that label take a pipe of any system.
                default:
                    return null;
            }
        }

        /// <summary>feet across, up the screen, is the standard axonometric.</summary>
        public static Vec Project(Vec plan, double z)
        {
            // Across is (X − Y)·cos30 and up is (X + Y)·sin30 + z: plan (1, 0) at z 0 lands at
            // (0.866, 0.5), plan (0, 1) at (−0.866, 0.5), and z adds straight up in the plan's own
            // units.
            return new Vec((plan.X - plan.Y) * Cos30, ((plan.X + plan.Y) * Sin30) + z);
        }

        /// <summary>the vent sits two riser heights up; every other system sits at the floor.</summary>
        public static double Level(PipeSystem system)
        {
            // A level, not a length: Z multiplies it by the riser.
            return system == PipeSystem.Vent ? 2.0 : 0.0;
        }

        /// <summary>Hot water and its return step up above the drain pipes; the return sits above the supply.</summary>
        public static double WaterStepH(PipeSystem system)
        {
            switch (system)
            {
                case PipeSystem.HotWaterReturn:
                    // In text heights, not feet; Z multiplies by textHeight.
                    return 5.2;
                case PipeSystem.HotWater:
                    return 2.6;
                default:
                    return 0.0;
            }
        }

        /// <summary>A riser is Level × riser above the floor, plus its water step in units of <c>textHeight</c>, the height this CAD file's own text is set in.</summary>
        public static double Z(PipeSystem system, double riser, double textHeight)
        {
            // With riser 10 and textHeight 0.5: vent 20, hot water 1.3, hot water return 2.6,
            // waste and cold water 0.
            return (Level(system) * riser) + (WaterStepH(system) * textHeight);
        }
    }
}

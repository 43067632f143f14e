using System;
using System.Collections.Generic;
using System.Globalization;
using RevitTools.Core.Sheets;

namespace RevitTools.Core.Placement
{
#if NEWSHEETRULE_COPY // duplicate of NewSheetRule: the fuller copy in Placement/PlacerSettings.cs is built
    /// <summary>
    /// Numbers for a sheet created from a type of sheet picked in the tree, and
    /// its name. Held in numbers (a prefix, a first number, a step, digits and
    /// what goes after) rather than as text, so the next number is one rule
    /// applied again rather than a scan for whatever is missed.
    /// </summary>
    public sealed class NewSheetRule
    {
        /// <summary>Goes in front of the number.</summary>
        public string Prefix { get; set; } = string.Empty;

        /// <summary>The first number.</summary>
        public int Start { get; set; } = 901;

        /// <summary>How much is added from one number to the next.</summary>
        public int Step { get; set; } = 1;

        /// <summary>At least this many digits; shorter numbers get leading zeros, longer ones are never cut.</summary>
        public int Pad { get; set; }

        /// <summary>Goes after the number.</summary>
        public string Suffix { get; set; } = string.Empty;

        /// <summary>The name, with "{n}" where the number of made sheets goes.</summary>
        public string Name { get; set; } = string.Empty;
    }

#endif

    /// <summary>Works through the free numbers for new sheets and their names, every time they are asked for one.</summary>
    public sealed class SheetNumbering
    {
        /// <summary>How many numbers are tried before giving up, i.e. a rule that produces nothing free.</summary>
        public const int MaxTries = 100000;

        private readonly NewSheetRule _rule;
        private readonly RenameRule _sequence;
        private readonly HashSet<string> _used;
        private int _index;
        private int _made;

        /// <param name="usedNumbers">Every sheet number already in the project; reused ones are stepped past.</param>
        public SheetNumbering(NewSheetRule rule, IEnumerable<string> usedNumbers)
        {
            _rule = rule ?? throw new ArgumentNullException(nameof(rule));
            _sequence = new RenameRule
            {
                Target = RenameTarget.Number,
                Operation = RenameOperation.Sequence,
                Text = rule.Prefix ?? string.Empty,
                Start = rule.Start,
                Step = rule.Step,
                Pad = rule.Pad,
                SequenceSuffix = rule.Suffix ?? string.Empty
            };
            _used = new HashSet<string>(SheetNaming.NumberComparer);
            foreach (var used in usedNumbers ?? Array.Empty<string>())
            {
                _used.Add(SheetNaming.Clean(used));
            }
        }

        /// <summary>Why the rule gives no usable numbers or name, or null when it gives some.</summary>
        public static string Problem(NewSheetRule rule)
        {
            if (rule == null) return "No numbering rule.";
            if (rule.Step < 1) return "The numbering step must be 1 or more.";
            if (rule.Start < 0) return "The first number must be 0 or more.";
            if (rule.Pad < 0 || rule.Pad > 9) return "Digits must be 0 to 9.";

            var number = SheetNaming.NumberProblem(SheetNaming.Clean((rule.Prefix ?? string.Empty) + rule.Start.ToString(CultureInfo.InvariantCulture) + (rule.Suffix ?? string.Empty)));
            if (number != null) return "New sheet numbers: " + number + ".";

            if (SheetNaming.Clean(rule.Name).Length == 0) return "Type a name for the new sheets.";

            var name = SheetNaming.NameProblem((rule.Name ?? string.Empty).Replace("{n}", "1"));
            return name == null ? null : "New sheet names: " + name + ".";
        }

        /// <summary>The next number, and the name with the count of what has already been made put in.</summary>
        public (string number, string name) Next()
        {
            for (var tried = 0; tried < MaxTries; tried++)
            {
                var number = SheetNaming.Clean(_sequence.Apply(string.Empty, _index++, string.Empty));
                if (_used.Contains(number)) continue;

                _used.Add(number);
                _made++;

                var name = SheetNaming.Clean((_rule.Name ?? string.Empty).Replace("{n}", _made.ToString(CultureInfo.InvariantCulture)));
                return (number, name);
            }

            throw new InvalidOperationException("No free sheet number after " + MaxTries.ToString(CultureInfo.InvariantCulture) + " tries; change the numbering rule.");
        }

        /// <summary>The first <paramref name="count"/> numbers and names a new numbering would give, for showing before anything is made.</summary>
        public static List<(string number, string name)> Preview(NewSheetRule rule, IEnumerable<string> usedNumbers, int count)
        {
            var result = new List<(string, string)>();
            if (Problem(rule) != null) return result;

            var numbering = new SheetNumbering(rule, usedNumbers);
            for (var i = 0; i < count; i++)
            {
                result.Add(numbering.Next());
            }

            return result;
        }
    }
}

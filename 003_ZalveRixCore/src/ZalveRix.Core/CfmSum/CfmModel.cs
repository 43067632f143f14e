using System;

namespace ZalveRix.Core.CfmSum
{
    /// <summary>One attribute on a block reference, already copied out of AutoCAD.</summary>
    public sealed class CfmAttribute
    {
        public CfmAttribute(string tag, string prompt, string value)
        {
            Tag = tag;
            Prompt = prompt;
            Value = value;
        }

        public string Tag { get; }
        public string Prompt { get; }
        public string Value { get; }
    }

    /// <summary>
    /// One CFM or GPM value with the letter it carried and its unit, Cfm unless
    /// another is given.
    /// </summary>
    public sealed class CfmTag
    {
        public CfmTag(string letter, long value, FlowUnit unit = FlowUnit.Cfm)
        {
            // Empty letters become null, and the invariant upper case makes "a" and "A" the same
            // letter in any culture.
            Letter = string.IsNullOrEmpty(letter) ? null : letter.ToUpperInvariant();
            Value = value;
            Unit = unit;
        }

        /// <summary>The letter in the prefix or suffix, upper cased; null when there was none.</summary>
        public string Letter { get; }
        public long Value { get; }

        /// <summary>The unit of the value, Cfm when none was given.</summary>
        public FlowUnit Unit { get; }

        public override string ToString()
        {
            // A letter "a" with value 250 prints as "A 250 " followed by the unit name. With no
            // letter, the value leads.
            return (Letter == null ? string.Empty : Letter + " ")
                + Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " " + CfmSumText.UnitName(Unit);
        }
    }
}

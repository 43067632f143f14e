using System.Collections.Generic;
using System.Globalization;
using RevitTools.Core.Marks;
using System;
using System.IO;
using System.Linq;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// Fills a finished report's header block from what the caller knows about the run, so
    /// every tool's xlsx/CSV is labelled identically — model, path, Revit build, tool
    /// version, user, timestamp, then the settings that shaped it.
    /// </summary>
    public static class ReportContext
    {
        /// <summary>
        /// Adds the header rows additively on top of the tool's own summary lines. Setting
        /// pairs are supplied by each caller as plain text — this layer knows nothing about
        /// any tool's option names.
        /// </summary>
        public static void AddHeader(ReportDocument doc, RunContext context,
            IEnumerable<KeyValuePair<string, string>> settings)
        {
            // The document and context are required. Null settings just add no Setting rows.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Appended after whatever summary lines the tool already added, in this fixed order.
            doc.AddSummary("Model", context.ModelName);
            doc.AddSummary("File path", context.ModelPath);
            doc.AddSummary("Revit version", context.RevitVersion);
            doc.AddSummary("Tool version", "Setwise " + context.ToolVersion);
            doc.AddSummary("User", context.User);
            // 24-hour, minute precision, invariant culture, so the row reads the same on every
            // machine.
            doc.AddSummary("Date and time",
                context.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, string> setting in settings ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
                doc.AddSummary("Setting: " + setting.Key, setting.Value);
        }

        /// <summary>
        /// A length in feet as feet-and-inches to the nearest sixteenth — the unit a model's
        /// dimensions are actually read in (18'-4 1/2"). Reports quote coordinates, sizes
        /// and breach depths through this, so they agree with what the model and the other
        /// reports say, instead of four decimals of feet. The single copy of that decision.
        /// </summary>
        public static string FeetInches(double feet)
        {
            // NaN and infinities give an empty cell rather than a number.
            if (double.IsNaN(feet) || double.IsInfinity(feet)) return string.Empty;

            // Example: 18.375 ft × 192 = 3528 sixteenths, which is 18 feet, rest 72, which is 4
            // inches and 8/16, written 18' - 4 1/2". Rounding is on the magnitude, so a midpoint
            // goes away from zero on either side.
            long sixteenths = (long)Math.Round(Math.Abs(feet) * 12d * 16d, MidpointRounding.AwayFromZero);
            // The sign is shown only when something survives rounding, so -0.001 ft gives 0' - 0"
            // rather than -0' - 0".
            string sign = feet < 0 && sixteenths > 0 ? "-" : string.Empty;
            long wholeFeet = sixteenths / (12 * 16);
            long rest = sixteenths % (12 * 16);
            long inches = rest / 16;
            long fraction = rest % 16;

            string fractionText = string.Empty;
            if (fraction > 0)
            {
                long numerator = fraction;
                long denominator = 16;
                // Reduces the fraction, 8/16 to 1/2 and 12/16 to 3/4. It ends because the fraction
                // is 1–15.
                while (numerator % 2 == 0) { numerator /= 2; denominator /= 2; }
                fractionText = $" {numerator.ToString(CultureInfo.InvariantCulture)}/{denominator.ToString(CultureInfo.InvariantCulture)}";
            }
            return $"{sign}{wholeFeet.ToString(CultureInfo.InvariantCulture)}' - {inches.ToString(CultureInfo.InvariantCulture)}{fractionText}\"";
        }

        /// <summary>
        /// The distinct, non-empty values of a column in natural order (L02 after L1) ready to
        /// drop into a report's options, so a composition list never offers a value that
        /// no element uses.
        /// </summary>
        public static List<string> Distinct(IEnumerable<string> values) => values
            .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal)
            .OrderBy(v => v, NaturalComparer.Instance).ToList();
    }
}

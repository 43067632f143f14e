using System;
using System.Text;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Turns what the database said about a picked text into a TextLook, or the one sentence the
    /// user can act on.
    /// </summary>
    public static class LookPicker
    {
        public const string NotText = "That is not a text object. Click a text whose look the new numbers should copy, such as the SHEET label.";

        /// <summary>Throws only on a null pick; every other problem comes back as the sentence to show.</summary>
        public static (TextLook? Look, string? Problem) Build(PickedLook picked)
        {
            if (picked == null) throw new ArgumentNullException(nameof(picked));
            if (!picked.IsText) return (null, NotText);
            // NaN fails every comparison, so it needs its own test. A zero, negative or infinite
            // height cannot be copied.
            if (picked.Height <= 0 || double.IsNaN(picked.Height) || double.IsInfinity(picked.Height))
                return (null, "That text has no height the tool can copy. Pick another text.");
            // This drops any Block| qualifier. An empty result falls back to layer "0" below.
            string layer = TextLook.LocalName(picked.Layer);
            // Out-of-range values fall back rather than fail: width factor 1, attachment 1, layer
            // color 7, color ByLayer. Box width and paragraph code are kept only for multi-line
            // text.
            return (new TextLook
            {
                Sample = Visible(picked.Contents, picked.MultiLine),
                SourceFile = picked.File,
                Style = TextLook.LocalName(picked.Style),
                FontFile = picked.FontFile ?? string.Empty,
                BigFontFile = picked.BigFontFile ?? string.Empty,
                TypeFace = picked.TypeFace ?? string.Empty,
                Height = picked.Height,
                WidthFactor = picked.WidthFactor > 0 ? picked.WidthFactor : 1.0,
                MultiLine = picked.MultiLine,
                HAlign = picked.HAlign,
                VAlign = picked.VAlign,
                Attachment = picked.Attachment >= 1 && picked.Attachment <= 9 ? picked.Attachment : 1,
                BoxWidth = picked.MultiLine && picked.BoxWidth > 0 ? picked.BoxWidth : 0,
                ParagraphCode = picked.MultiLine ? TextLook.ParagraphCodeOf(picked.Contents) : string.Empty,
                Layer = layer.Length > 0 ? layer : "0",
                LayerColor = picked.LayerColor >= 1 && picked.LayerColor <= 255 ? picked.LayerColor : 7,
                Color = picked.Color == TextLook.ByLayer || (picked.Color >= 1 && picked.Color <= 255) ? picked.Color : TextLook.ByLayer,
            }, null);
        }

        /// <summary>
        /// The sample as the user sees it. A single-line text is only trimmed. In a multi-line
        /// one the braces go, codes that take a value (\f, \H, \W, \C, \Q, \T, \A, \p, \S and
        /// such) go up to their semicolon, \P becomes a space, and any other backslash code is
        /// dropped together with its letter.
        /// </summary>
        public static string Visible(string? contents, bool multiline)
        {
            string source = contents ?? string.Empty;
            if (!multiline) return source.Trim();
            // For these codes the value runs up to a semicolon. The loop's i++ then steps past
            // that semicolon, so "\fArial;ABC" shows "ABC".
            var bareCodes = "fFHWCcQTApS";
            var built = new StringBuilder();
            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                if (ch == '{' || ch == '}') continue;
                // A lone backslash at the very end fails this test and is kept as text.
                if (ch == '\\' && i + 1 < source.Length)
                {
                    char code = source[i + 1];
                    if (bareCodes.IndexOf(code) >= 0)
                    {
                        int semi = source.IndexOf(';', i);
                        // With no semicolon after the code, the rest of the text is dropped.
                        i = semi < 0 ? source.Length : semi;
                    }
                    else
                    {
                        if (code == 'P') built.Append(' ');
                        // This skips the code letter. Only \P leaves a space, so "A\PB" reads "A
                        // B".
                        i += 1;
                    }
                }
                else built.Append(ch);
            }
            return built.ToString().Trim();
        }
    }
}

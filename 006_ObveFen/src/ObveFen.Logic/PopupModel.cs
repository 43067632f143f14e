using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObveFen.Logic
{
    /// <summary>How a button is allowed to look. The shared rules allow at most one Coral, so a button's look is data the dialog can check.</summary>
    public enum PopupButtonLook { Coral, Outline, Destructive }

    /// <summary>One answer on a dialog, named for what it does.</summary>
    public sealed class PopupButton
    {
        /// <summary>
        /// Private, so a button only ever has one of the six look/default/cancel mixes below.
        /// </summary>
        private PopupButton(string text, PopupButtonLook look, bool isDefault, bool isCancel)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Look = look;
            IsDefault = isDefault;
            IsCancel = isCancel;
        }

        public string Text { get; }
        public PopupButtonLook Look { get; }
        public bool IsDefault { get; }
        public bool IsCancel { get; }

        public static PopupButton Recommended(string text) => new PopupButton(text, PopupButtonLook.Coral, true, false);
        public static PopupButton Outline(string text) => new PopupButton(text, PopupButtonLook.Outline, false, false);
        /// <summary>
        /// Outline, default and cancel together, so Enter and Esc both land on the safe answer of a
        /// destructive question.
        /// </summary>
        public static PopupButton Safe(string text) => new PopupButton(text, PopupButtonLook.Outline, true, true);
        public static PopupButton Destructive(string text) => new PopupButton(text, PopupButtonLook.Destructive, false, false);
        public static PopupButton Cancel(string text) => new PopupButton(text, PopupButtonLook.Outline, false, true);
        /// <summary>
        /// Coral, default and cancel together. The rules accept this only on a single-button popup.
        /// </summary>
        public static PopupButton Acknowledge(string text) => new PopupButton(text, PopupButtonLook.Coral, true, true);
    }

    /// <summary>One dialog, checked against the shared rules when it is built: its heading, its body, optional details, and the answers it offers.</summary>
    public sealed class Popup
    {
        public Popup(PopupKind kind, string heading, string body, IReadOnlyList<PopupButton> buttons, string details = null, int choiceLinks = 0)
        {
            Kind = kind;
            Heading = heading ?? string.Empty;
            Body = body ?? string.Empty;
            Details = details ?? string.Empty;
            Buttons = buttons ?? throw new ArgumentNullException(nameof(buttons));
            ChoiceLinks = choiceLinks;

            // Every rule is checked before the indexes are worked out. All broken rules are
            // reported together in one ArgumentException naming the heading.
            List<string> problems = Problems().ToList();
            if (problems.Count > 0)
                throw new ArgumentException("Popup \"" + Heading + "\": " + string.Join(" ", problems));

            List<int> defaults = Enumerable.Range(0, Buttons.Count).Where(i => Buttons[i].IsDefault).ToList();
            // The rules allow at most one default. The fallback therefore runs only when none is
            // flagged, and picks the first non-destructive button, or 0 if every button is
            // destructive.
            DefaultIndex = defaults.Count == 1 ? defaults[0] : FirstSafe();

            List<int> cancels = Enumerable.Range(0, Buttons.Count).Where(i => Buttons[i].IsCancel).ToList();
            // No cancel is allowed only for a single button, so the fallback 0 is that button.
            CancelIndex = cancels.Count == 1 ? cancels[0] : 0;
        }

        /// <summary>Headings and answer words the shared rules turn away.</summary>
        private static readonly string[] VagueHeadings = { "please note", "please confirm", "something went wrong" };
        /// <summary>
        /// These are refused only when there is more than one button, so a lone "OK" is allowed.
        /// </summary>
        private static readonly string[] PairWords = { "ok", "yes", "no" };

        public PopupKind Kind { get; }
        public string Heading { get; }
        public string Body { get; }
        public string Details { get; }
        public IReadOnlyList<PopupButton> Buttons { get; }
        public int ChoiceLinks { get; }

        /// <summary>The answer Enter gives, and the one Esc and the title bar's Close give.</summary>
        public int DefaultIndex { get; }
        public int CancelIndex { get; }

        public string CancelAnswer => Buttons[CancelIndex].Text;

        /// <summary>One step wider once the answers are more than two or a link needs room.</summary>
        public int Width => WidthFor(Buttons.Count, ChoiceLinks);

        /// <summary>Only a problem gets a way to copy itself away, so the wording someone pastes into a report matches what was on screen.</summary>
        public bool ShowsCopy => Kind == PopupKind.Warning || Kind == PopupKind.Error;

        /// <summary>Whether any of the answers throws the work away; such a question's heading dot wears the warning colour unless it is an error.</summary>
        public bool ThrowsWorkAway => Buttons.Any(b => b.Look == PopupButtonLook.Destructive);

        public string DotColorKey
        {
            get
            {
                // A destructive answer turns any non-error dot to Warning, before the kind is
                // consulted.
                if (ThrowsWorkAway && Kind != PopupKind.Error) return "Warning";
                switch (Kind)
                {
                    case PopupKind.Success: return "Good";
                    case PopupKind.Warning: return "Warning";
                    case PopupKind.Error: return "Bad";
                    default: return "Primary";
                }
            }
        }

        /// <summary>What the heading, then the body, then an expander's contents come to as one paste, separated by a blank line, each present only if it is there.</summary>
        public string CopyText => string.Join(Environment.NewLine + Environment.NewLine,
            new[] { Heading, Body, Details }.Where(t => t.Length > 0));

        /// <summary>One step wider once there are more than two answers, or once a link next to them needs the room.</summary>
        public static int WidthFor(int buttons, int choiceLinks) => (buttons < 3 && choiceLinks <= 0) ? NarrowWidth : WideWidth;

        /// <summary>
        /// 1 or 2 buttons with no link give 460. A third button or any link gives 540.
        /// </summary>
        public const int NarrowWidth = 460;
        public const int WideWidth = 540;

        private int FirstSafe()
        {
            for (int i = 0; i < Buttons.Count; i++)
                if (Buttons[i].Look != PopupButtonLook.Destructive) return i;
            return 0;
        }

        private IEnumerable<string> Problems()
        {
            if (Heading.Trim().Length == 0) yield return "Every popup has a heading.";
            // A prefix match ignoring case, so "Please confirm the folder" is refused too.
            if (VagueHeadings.Any(v => Heading.StartsWith(v, StringComparison.OrdinalIgnoreCase)))
                yield return "The heading says the thing, not \"" + Heading + "\".";
            // Details are not checked for em dashes or exclamation marks. Only the heading, the
            // body and the labels are.
            foreach (string text in new[] { Heading, Body }.Concat(Buttons.Select(b => b.Text)))
            {
                if (text.IndexOf('—') >= 0) yield return "No em dashes (\"" + text + "\").";
                if (text.IndexOf('!') >= 0) yield return "No exclamation marks (\"" + text + "\").";
            }
            if (Buttons.Count == 0) yield return "A popup has at least one button, so it can always be closed.";
            if (Buttons.Any(b => b.Text.Trim().Length == 0)) yield return "Every button has a label.";
            // Case is ignored, so "Close" and "close" count as the same label.
            if (Buttons.Select(b => b.Text).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Buttons.Count)
                yield return "Button labels are different.";
            if (Buttons.Count > 1 && Buttons.Any(b => PairWords.Contains(b.Text.Trim().ToLower(CultureInfo.InvariantCulture))))
                yield return "Questions have buttons named for what they do, not OK, Yes or No.";

            int corals = Buttons.Count(b => b.Look == PopupButtonLook.Coral);
            bool destructive = Buttons.Any(b => b.Look == PopupButtonLook.Destructive);
            if (corals > 1) yield return "At most one Coral button.";
            if (Buttons.Count == 1 && corals == 0) yield return "A single button is the Coral default.";
            if (corals > 0 && destructive) yield return "A question that throws work away has no Coral button.";

            int defaults = Buttons.Count(b => b.IsDefault);
            if (defaults > 1) yield return "One default button.";
            if (Buttons.Any(b => b.IsDefault && b.Look == PopupButtonLook.Destructive)) yield return "The destructive answer is never the default.";
            if (destructive && defaults == 0) yield return "A question that throws work away names its safe answer as the default.";

            int cancels = Buttons.Count(b => b.IsCancel);
            if (cancels > 1) yield return "One cancel answer.";
            if (Buttons.Count > 1 && cancels == 0) yield return "A popup with more than one button names its cancel answer (Esc and the X).";
            if (Buttons.Any(b => b.IsCancel && b.Look == PopupButtonLook.Destructive)) yield return "Esc and the X never throw work away.";
            // A Coral cancel is allowed only when it is the sole button, as with Acknowledge.
            if (Buttons.Any(b => b.IsCancel && b.Look == PopupButtonLook.Coral) && Buttons.Count > 1) yield return "The cancel answer is not the Coral one.";
        }
    }
}

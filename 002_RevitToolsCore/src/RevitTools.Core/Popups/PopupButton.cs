using System;

namespace RevitTools.Core.Popups
{
    /// <summary>
    /// One button in a message popup: a stable id the answer comes back as, what it says, and
    /// how careful the work it offers is.
    /// </summary>
    public sealed class PopupButton
    {
        public PopupButton(string id, string label, PopupButtonRole role = PopupButtonRole.Normal)
        {
            // An empty id throws because the id is what the answer returns and what
            // PopupRules.Plan matches defaults, cancels and links against.
            Id = !string.IsNullOrEmpty(id) ? id
                : throw new ArgumentException("A button needs an id.", nameof(id));
            // An unwritten label shows the id instead, so a button is never drawn blank.
            Label = string.IsNullOrEmpty(label) ? id : label;
            Role = role;
        }

        /// <summary>The stable id the answer comes back as when the button is chosen.</summary>
        public string Id { get; }

        /// <summary>The worded answer text.</summary>
        public string Label { get; }

        /// <summary>How careful the work the button offers is.</summary>
        public PopupButtonRole Role { get; }
    }

    /// <summary>
    /// What one popup is asking, worked out once from those facts. Separate from the page so
    /// the rule can be tested, and so the page owns no rule of its own.
    /// </summary>
    public sealed class PopupPlan
    {
        /// <summary>
        /// Internal, so PopupRules.Plan is the only way a plan is built from outside this assembly.
        /// </summary>
        internal PopupPlan(double width, string defaultId, string cancelId, string coralId,
            bool showCopy, System.Collections.Generic.IReadOnlyList<string> destructive,
            PopupKind dot)
        {
            Dot = dot;
            Width = width; DefaultId = defaultId; CancelId = cancelId; CoralId = coralId;
            ShowCopy = showCopy; DestructiveIds = destructive;
        }

        /// <summary>The kind the popup's dot is drawn as.</summary>
        public PopupKind Dot { get; }
        /// <summary>Chosen width in pixels.</summary>
        public double Width { get; }

        /// <summary>
        /// The button focused when it opens — and, because Enter presses the focused button,
        /// what Enter means. Never a destructive one while something safer is offered.
        /// </summary>
        public string DefaultId { get; }

        /// <summary>The answer escape, the title bar's close and the page's X give — the
        /// button a decision is cancelled by.</summary>
        public string CancelId { get; }

        /// <summary>The button filled coral — the recommended choice rather than the first one
        /// listed.</summary>
        public string CoralId { get; }
        /// <summary>
        /// Set from the popup kind alone: Warning and Error only.
        /// </summary>
        public bool ShowCopy { get; }

        /// <summary>The buttons that change the model. The pane must draw these in coral,
        /// never cyan, whatever their position.</summary>
        public System.Collections.Generic.IReadOnlyList<string> DestructiveIds { get; }

    }
    /// <summary>
    /// The rules every popup page follows. They are kept here so a page draws a PopupPlan and
    /// decides nothing itself.
    /// </summary>
    public static class PopupRules
    {
        /// <summary>The narrow popup width in pixels.</summary>
        public const double NarrowWidth = 460;
        /// <summary>The wide popup width in pixels.</summary>
        public const double WideWidth = 540;

        /// <summary>The answer a popup gives when it is cancelled without a Cancel button of
        /// its own, and the id of the Close button an informational popup gets.</summary>
        public const string CancelAnswer = "Cancel";

        /// <summary>The narrowest a popup button is drawn, in pixels.</summary>
        public const double ButtonMinWidth = 80d;

        /// <summary>
        /// Every popup keeps the button bar under its text: a popup that offers no button gets
        /// a Close.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<PopupButton> WithButtonBar(
            System.Collections.Generic.IReadOnlyList<PopupButton> buttons)
            => buttons == null || buttons.Count <= 0
                ? new[] { new PopupButton(CancelAnswer, "Close", PopupButtonRole.Cancel) }
                : buttons;

        /// <summary>
        /// Wide when something needs every pixel: three choices, or a run of links.
        /// </summary>
        /// <param name="buttons">Buttons needed.</param>
        /// <param name="links">Optional links shown.</param>
        public static double Width(int buttons, int links)
            => buttons < 3 && links <= 0 ? NarrowWidth : WideWidth;

        /// <summary>
        /// Whether a message gets a Copy button. Warnings and errors only — the messages
        /// someone reports in words, and which otherwise could only be transcribed.
        /// </summary>
        public static bool ShowsCopy(PopupKind kind) => kind == PopupKind.Warning || kind == PopupKind.Error;

        /// <summary>
        /// Works out a popup's one default and its one cancel answer.
        /// </summary>
        /// <remarks>
        /// A destructive button is never the default, even where the caller asks for it: a
        /// careful setup that moved Level on 795 sheets has to be beaten on purpose, so the
        /// Enter an operator means for the window already open must close that window instead.
        /// Only when nothing safer exists does a destructive button default.
        ///
        /// The rest is a preference, not a rule: a caller's requested default is used when no
        /// recommended button or link comes before it.
        /// </remarks>
        public static PopupPlan Plan(PopupKind kind,
            System.Collections.Generic.IReadOnlyList<PopupButton> buttons,
            System.Collections.Generic.IReadOnlyList<string> linkIds = null,
            string requestedDefault = null,
            string recommendedLink = null)
        {
            // This goes first so every later step sees at least one button, and buttons[0] below
            // always exists.
            buttons = WithButtonBar(buttons);
            linkIds = linkIds ?? System.Array.Empty<string>();

            // The ids of the destructive buttons, kept in the order they were listed. The plan
            // reports them, and any entry here withholds coral and forces the safer default below.
            var destructive = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(buttons, b => b.Role == PopupButtonRole.Destructive), b => b.Id));
            // The escape is what Cancel does. A window whose caller named no Cancel but offered
            // a careful recommended button escapes on that button.
            string cancel = System.Linq.Enumerable.FirstOrDefault(buttons, b => b.Role == PopupButtonRole.Cancel)?.Id
                ?? System.Linq.Enumerable.FirstOrDefault(buttons, b => b.Role == PopupButtonRole.CarefulRecommended)?.Id
                ?? (buttons.Count == 1 ? buttons[0].Id
                : System.Linq.Enumerable.LastOrDefault(buttons, b => b.Role == PopupButtonRole.Normal)?.Id
                ?? CancelAnswer);
            // A recommended button, careful or not, is filled coral and taken as Enter's default,
            // unless something destructive is offered.
            var recommendedButton = System.Linq.Enumerable.FirstOrDefault(buttons, b => b.Role == PopupButtonRole.Recommended || b.Role == PopupButtonRole.CarefulRecommended);
            // When anything destructive is offered, no recommended button is filled coral and
            // CoralId stays null.
            string coral = destructive.Count == 0 ? recommendedButton?.Id : null;
            bool linkRecommended = !string.IsNullOrEmpty(recommendedLink)
                && System.Linq.Enumerable.Contains(linkIds, recommendedLink);
            // A lone non-destructive button becomes coral, and so the default, unless a
            // recommended link is to take Enter. The Close added by WithButtonBar is one such
            // button.
            if (coral == null && buttons.Count == 1 && destructive.Count == 0 && !linkRecommended)
                coral = buttons[0].Id;

            // Links come before buttons here, so the last fallback below picks the first link when
            // there is one.
            var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(linkIds, System.Linq.Enumerable.Select(buttons, b => b.Id)));
            // Precedence: coral first. If anything is destructive, then the cancel if it is a real
            // button, else the first non-destructive one, else the first button (only when all are
            // destructive). Then the recommended link, then cancel whenever links exist, then an
            // allowed requested default, then cancel, then the first id. Cancel can be
            // CancelAnswer without a button of that id.
            string def = coral != null ? coral
                : destructive.Count > 0 ? System.Linq.Enumerable.Any(buttons, b => b.Id == cancel) ? cancel
                    : System.Linq.Enumerable.FirstOrDefault(buttons, b => b.Role != PopupButtonRole.Destructive)?.Id ?? buttons[0].Id
                : linkRecommended ? recommendedLink
                : linkIds.Count > 0 ? cancel
                : !string.IsNullOrEmpty(requestedDefault) && all.Contains(requestedDefault)
                  && !destructive.Contains(requestedDefault) ? requestedDefault
                : System.Linq.Enumerable.Any(buttons, b => b.Id == cancel) ? cancel
                : System.Linq.Enumerable.FirstOrDefault(all) ?? cancel;
            // Offering a destructive button raises any kind but Error to a Warning dot. Copy still
            // follows the kind the caller passed.
            PopupKind dot = destructive.Count > 0 && kind != PopupKind.Error ? PopupKind.Warning : kind;
            // The width counts buttons after WithButtonBar, so an empty list measures as one
            // button.
            return new PopupPlan(Width(buttons.Count, linkIds.Count), def, cancel, coral,
                ShowsCopy(kind), destructive, dot);
        }

        /// <summary>
        /// What the Copy button puts on the clipboard: heading, message and details, in
        /// the order a report is worth reading — separated by blank lines so a paste past
        /// Teams does not run a report and its evidence together on one line.
        /// </summary>
        public static string CopyText(string heading, string body, string details) =>
            string.Join(System.Environment.NewLine + System.Environment.NewLine,
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(new[] { heading, body, details },
                    t => !string.IsNullOrWhiteSpace(t)), t => t.Trim()));
    }
}

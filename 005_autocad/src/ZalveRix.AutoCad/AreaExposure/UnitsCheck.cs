using ZalveRix.AutoCad.Commands;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.AutoCad.AreaExposure
{
    /// <summary>
    /// The one place the "drawing units might be wrong" question is asked, whichever tool asks it.
    /// </summary>
    /// <remarks>
    /// Area and Exterior Exposure reads every length it prints as drawing units converted by
    /// "Drawing units per foot". If that figure does not match the drawing, every SF and LF there
    /// is wrong and the tool never finds out, so the warning and the confirm belong once, here.
    /// </remarks>
    internal static class UnitsCheck
    {
        private const string GoOnId = "GoOn";
        private const string BackId = "Back";

        /// <summary>
        /// A single, named step: if the extent from <paramref name="min"/> to <paramref name="max"/>,
        /// being the building's full extent in drawing units, is too small or too large to be a whole,
        /// asks what to do. Returns <c>true</c> to carry on, <c>false</c> to go back and look.
        /// </summary>
        /// <param name="tool">Which tool is asking, for the report ("Area and Exterior Exposure").</param>
        public static bool AreaIsBelievable(CommandContext context, string tool,
            Vec min, Vec max, UnitsInUse units)
        {
            // No doubt (null) means the extent looks like a whole building, so there is nothing to
            // ask.
            string doubt = DrawingUnits.AreaDoubt(min, max, units);
            if (doubt == null) return true;

            context.Say(tool + ": " + doubt);
            Log.Warn(tool + ": " + doubt);
            // Closing or cancelling answers Back. Only an explicit Draw anyway carries on.
            string answer = Dialogs.Show(new PopupMessage(
                PopupKind.Warning, "Check the drawing units first", doubt)
                .Button(GoOnId, "Draw anyway")
                .Button(BackId, "Go back", PopupRole.Recommended)
                .Cancel(BackId));
            // The answer is logged so a wrong SF or LF can be traced back to this choice.
            Log.Info(tool + ": drawing units doubt answered " + answer);
            return answer == GoOnId;
        }
    }
}

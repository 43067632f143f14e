using System;

namespace ZalveRix.Core
{
    /// <summary>
    /// The loop a dismissable report runs: show the screen, act on what was chosen, and
    /// show it again where the act asks for that.
    /// </summary>
    public static class ReportFlow
    {
        /// <summary>The most turns one report will take.</summary>
        public const int MostTurns = 500;

        /// <summary>
        /// Show the screen, act on what was chosen, and show it again while the act asks
        /// for that. Returns the number of turns taken.
        /// </summary>
        public static int Run<TChoice>(Func<TChoice> show, Func<TChoice, bool> act)
        {
            // Both delegates are checked before the first show, so a null act throws without the
            // screen ever appearing.
            if (show == null) throw new ArgumentNullException("show");
            if (act == null) throw new ArgumentNullException("act");

            // The loop ends when act returns false or after MostTurns shows. A report whose act
            // always asks again stops after 500 turns.
            int turns = 0;
            while (turns < MostTurns)
            {
                TChoice choice = show();
                // Counted before act runs, so the result includes the turn whose act ended the
                // loop. That is always at least one.
                turns++;
                if (!act(choice)) break;
            }
            return turns;
        }
    }
}

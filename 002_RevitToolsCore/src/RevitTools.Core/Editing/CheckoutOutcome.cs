using System.Collections.Generic;

namespace RevitTools.Core.Editing
{
    /// <summary>What an apply's element checkout reported once Revit refused
    /// the request: the elements other users took, the ones out of date with
    /// central, and the ones Revit checked out along with them.</summary>
    public sealed class CheckoutOutcome
    {
        /// <summary>The refused elements other users have borrowed since the
        /// last reload.</summary>
        public int Owned { get; set; }

        /// <summary>The refused elements that central has changed or deleted
        /// since the last reload. Reload Latest is the remedy there.</summary>
        public int OutOfDate { get; set; }

        /// <summary>Further elements of the plan Revit checked out in the same
        /// request: they are now borrowed by this person, and Synchronize with
        /// Central is what releases them.</summary>
        public int Kept { get; set; }

        /// <summary>Every target the check refused, whatever the cause.</summary>
        public int Missing { get { return Owned + OutOfDate; } }

        /// <summary>The skip decision for a refused element's central state.</summary>
        public static EditDecision Refused(CentralState central)
        {
            // Any state other than updated or deleted in central is treated as another user's
            // hold.
            switch (central)
            {
                case CentralState.UpdatedInCentral: return EditDecision.SkipReloadLatest;
                case CentralState.DeletedInCentral: return EditDecision.SkipDeletedInCentral;
                default: return EditDecision.SkipOwnedByOther;
            }
        }

        /// <summary>The statement to say after a refused apply. An empty string
        /// where nothing was refused.</summary>
        public string Message()
        {
            // Kept alone says nothing: with no refusals the result is empty even where Kept is
            // above zero.
            if (Missing == 0) return string.Empty;
            var parts = new List<string>();
            if (Owned > 0)
                parts.Add(Owned + (Owned == 1 ? " element was" : " elements were")
                    + " borrowed by other users since your last reload, so Revit could"
                    + " not give " + (Owned == 1 ? "it" : "them") + " to you.");
            if (OutOfDate > 0)
                parts.Add(OutOfDate + (OutOfDate == 1 ? " element is" : " elements are")
                    + " out of date with central (changed or deleted there since your"
                    + " last reload): click Reload Latest to include "
                    + (OutOfDate == 1 ? "it" : "them") + ".");
            // This sentence always follows the refusal sentences. Its "It is" or "They are" goes
            // by the total refused, so one owned plus one out of date reads "They are".
            parts.Add("Nothing was changed. " + (Missing == 1 ? "It is" : "They are")
                + " now skipped and listed: check the new plan and confirm again.");
            // Borrowed extras are reported last, after the retry instruction.
            if (Kept > 0)
                parts.Add(Kept + (Kept == 1 ? " other element of the plan is" : " other elements of the plan are")
                    + " now borrowed by you (Revit borrowed " + (Kept == 1 ? "it" : "them")
                    + " in the same request); Synchronize with Central releases "
                    + (Kept == 1 ? "it." : "them."));
            // Each part ends with its own full stop, so a single space joins them.
            return string.Join(" ", parts);
        }
    }
}

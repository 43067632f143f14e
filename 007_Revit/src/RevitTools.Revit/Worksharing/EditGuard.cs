using Autodesk.Revit.DB;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Editing;
using RevitTools.Revit.Hosting;

namespace RevitTools.Revit.Worksharing;

/// <summary>One element's ownership and the edit decision made from it.</summary>
internal sealed class OwnershipCheck(ElementId id, EditDecision decision, string owner)
{
    public ElementId Id { get; } = id;
    public EditDecision Decision { get; } = decision;
    public string Owner { get; } = owner;
    public string Reason => OwnershipRules.Reason(Decision, Owner);
}

/// <summary>Classifies each element of a workshared model before any write, so the tool
/// can plan visibly, check out what it can, and explain what it skipped.</summary>
internal static class EditGuard
{
    /// <summary>
    /// Guards every access to Lost.
    /// </summary>
    private static readonly object Gate = new();

    // Elements that could not be borrowed from central on a document, with why, so the
    // write-refusal message can still name whoever holds them after the second check.
    private static readonly List<KeyValuePair<Document, Dictionary<long, (EditDecision Decision, string Owner)>>> Lost = [];

    public static OwnershipCheck Check(Document doc, ElementId id)
    {
        if (!doc.IsWorkshared)
            return new OwnershipCheck(id, OwnershipRules.Decide(Ownership.NotWorkshared, CentralState.InSync), string.Empty);
        // An element that Obtain could not borrow keeps the reason recorded then.
        Dictionary<long, (EditDecision Decision, string Owner)>? lost = LostFor(doc, create: false);
        // A recorded refusal wins over the live checkout status, so a later check reports the same
        // reason Obtain saw.
        if (lost is not null && lost.TryGetValue(Ids.Value(id), out (EditDecision Decision, string Owner) why))
            return new OwnershipCheck(id, why.Decision, why.Owner);
        // The user is kept only when another user owns the element.
        CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, id, out string user);
        Ownership ownership = status == CheckoutStatus.OwnedByOtherUser ? Ownership.OwnedByOtherUser
            : status == CheckoutStatus.OwnedByCurrentUser ? Ownership.OwnedByMe
            : Ownership.NotOwned;
        ModelUpdatesStatus currency = WorksharingUtils.GetModelUpdatesStatus(doc, id);
        // Any other update status maps to Unknown here.
        CentralState central = currency == ModelUpdatesStatus.DeletedInCentral ? CentralState.DeletedInCentral
            : currency == ModelUpdatesStatus.UpdatedInCentral ? CentralState.UpdatedInCentral
            : currency == ModelUpdatesStatus.CurrentWithCentral ? CentralState.InSync
            : CentralState.Unknown;
        return new OwnershipCheck(id, OwnershipRules.Decide(ownership, central),
            ownership == Ownership.OwnedByOtherUser ? user ?? string.Empty : string.Empty);
    }

    public static List<OwnershipCheck> CheckAll(Document doc, IEnumerable<ElementId> ids) =>
        [.. ids.Select(id => Check(doc, id))];

    // Borrows every target that can be borrowed and classifies the rest: owned by another
    // user, or out of date with central. Each refusal is recorded, so a later Check reports
    // the same reason. Only a failure to reach central throws.
    public static CheckoutOutcome Obtain(Document doc, IEnumerable<ElementId> targets)
    {
        var lost = new CheckoutOutcome();
        if (!doc.IsWorkshared)
            return lost;
        var ids = new List<ElementId>();
        var seen = new HashSet<long>();
        // Invalid ids, repeated ids and ids whose element is missing are dropped before the
        // checkout.
        foreach (ElementId raw in targets)
            if (Ids.IsValid(raw) && seen.Add(Ids.Value(raw)) && doc.GetElement(raw) is not null)
                ids.Add(raw);
        if (ids.Count == 0)
            return lost;
        // Which elements were already ours before borrowing.
        var mineBefore = new HashSet<long>();
        // This must be read before CheckoutElements, because afterwards every borrowed element
        // reads as ours.
        foreach (ElementId id in ids)
            if (WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByCurrentUser)
                mineBefore.Add(Ids.Value(id));
        ICollection<ElementId> borrowed;
        try
        {
            borrowed = WorksharingUtils.CheckoutElements(doc, ids);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException error)
        {
            // Reported as a failure to reach central, with Revit's own message.
            throw new InvalidOperationException(
                "Nothing was changed: Revit could not borrow the elements from central ("
                + error.Message + "). Check the connection to central, then Apply again.", error);
        }
        var borrowedIds = new HashSet<long>();
        // Any target not returned here was refused.
        foreach (ElementId id in borrowed)
            borrowedIds.Add(Ids.Value(id));
        foreach (ElementId id in ids)
        {
            if (borrowedIds.Contains(Ids.Value(id)))
                continue;
            ModelUpdatesStatus currency = WorksharingUtils.GetModelUpdatesStatus(doc, id);
            // Unlike Check, this treats any other update status as in sync.
            CentralState central = currency == ModelUpdatesStatus.DeletedInCentral ? CentralState.DeletedInCentral
                : currency == ModelUpdatesStatus.UpdatedInCentral ? CentralState.UpdatedInCentral : CentralState.InSync;
            EditDecision why = CheckoutOutcome.Refused(central);
            string owner = string.Empty;
            if (why == EditDecision.SkipOwnedByOther)
            {
                lost.Owned++;
                // Falls back to a generic owner when the status no longer names another user.
                owner = WorksharingUtils.GetCheckoutStatus(doc, id, out string who) == CheckoutStatus.OwnedByOtherUser && !string.IsNullOrWhiteSpace(who)
                    ? who : "another user (borrowed since your last reload)";
            }
            else
            {
                lost.OutOfDate++;
            }
            // LostFor takes the same lock again. C# locks are reentrant, so this does not
            // deadlock.
            lock (Gate) LostFor(doc, create: true)[Ids.Value(id)] = (why, owner);
        }
        if (lost.Missing > 0)
        {
            // Elements that were already ours are not "kept" by this call.
            foreach (ElementId id in ids)
                if (borrowedIds.Contains(Ids.Value(id)) && !mineBefore.Contains(Ids.Value(id)))
                    lost.Kept++;
            Log.Warn(lost.Missing + " of " + ids.Count + " elements could not be borrowed from central for "
                + doc.Title + " (" + lost.Owned + " owned by others, " + lost.OutOfDate + " out of date); they are skipped after a re-plan. "
                + lost.Kept + " others stay borrowed until the next synchronize.");
        }
        return lost;
    }

    public static string LostMessage(CheckoutOutcome lost)
    {
        return lost.Message();
    }

    /// <summary>Drops recorded refusals when the document reloads or syncs, because ownership has changed.</summary>
    public static void Forget(Document doc)
    {
        lock (Gate)
            Lost.RemoveAll(p => !p.Key.IsValidObject || p.Key.Equals(doc));
    }

    private static Dictionary<long, (EditDecision Decision, string Owner)>? LostFor(Document doc, bool create)
    {
        lock (Gate)
        {
            Lost.RemoveAll(p => !p.Key.IsValidObject);
            foreach (KeyValuePair<Document, Dictionary<long, (EditDecision Decision, string Owner)>> pair in Lost)
                if (pair.Key.Equals(doc))
                    return pair.Value;
            if (!create)
                return null;
            var fresh = new Dictionary<long, (EditDecision Decision, string Owner)>();
            Lost.Add(new KeyValuePair<Document, Dictionary<long, (EditDecision, string)>>(doc, fresh));
            return fresh;
        }
    }
}

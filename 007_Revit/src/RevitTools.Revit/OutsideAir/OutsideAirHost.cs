using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitTools.Core.OutsideAir;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.OutsideAir;

/// <summary>
/// The host behind the Outside Air window: reads the rooms of the open model by scope, selects and zooms back.
/// All Revit work on the UI thread.
/// </summary>
internal sealed class OutsideAirHost : ReportHostBase, IOutsideAirHost
{
	public OutsideAirHost(UIApplication app, Document doc, Action<ReportHostBase> forget)
		: base(app, doc, forget)
	{
		ModelName = doc.Title;
	}

	public string ModelName { get; }

	public void Read(RoomRequest request, Action<ReportOutcome<RoomInput>> done)
	{
		RunReport(
			"Outside Air Check",
			app =>
			{
				var uiDoc = app.ActiveUIDocument;
				// Only the whole-model scope can run while another model is active; the other
				// scopes read this model's selection or active view.
				if ((uiDoc == null || !uiDoc.Document.Equals(Document)) && request.Scope != RoomScope.WholeModel)
				{
					throw new InvalidOperationException(
						$"Switch to the model \"{Document.Title}\" first: the selection and the active view are read there.");
				}
				// uiDoc is non-null here: any scope but WholeModel has passed the check above.
				var picked = request.Scope == RoomScope.Selection
					? uiDoc!.Selection.GetElementIds()
					: new List<ElementId>();
				var view = request.Scope == RoomScope.ActiveView ? uiDoc!.ActiveView : null;
				return new RoomCollector(Document, request.Scope, picked, view, request.Progress).Collect();
			},
			r => $"{r.Rooms.Count} rooms read, {r.RoomsWithoutArea} with no area",
			done);
	}

	public void Select(IReadOnlyList<long> elementIds, Action<string> done)
	{
		Act(
			"Select",
			app =>
			{
				var uiDoc = app.ActiveUIDocument;
				if (uiDoc == null || !uiDoc.Document.Equals(Document))
				{
					return $"Switch to the model \"{Document.Title}\" first: this list was made there.";
				}
				var ids = new List<ElementId>();
				var missing = 0;
				// Duplicate ids count once; ids of zero or less and deleted elements count as
				// missing.
				foreach (var id in elementIds.Distinct())
				{
					var revitId = Ids.Make(id);
					if (id > 0 && Document.GetElement(revitId) != null)
					{
						ids.Add(revitId);
					}
					else
					{
						missing++;
					}
				}
				// Replaces the current selection with the elements that still exist.
				uiDoc.Selection.SetElementIds(ids);
				return missing == 0
					? null
					: $"Selected {ids.Count}. {missing} no longer exist; click Run again.";
			},
			done);
	}

	public void ZoomTo(long elementId, Action<string> done)
	{
		// A null target zooms to the whole element.
		Act("Zoom to", app => ElementFacts.ZoomTo(app, Document, Ids.Make(elementId), null), done);
	}
}

/// <summary>
/// Collects the rooms for a scope: the picked elements, the visible elements of the active view, or every
/// room of the document.
/// </summary>
internal sealed class RoomCollector
{
	private readonly Document _doc;
	private readonly RoomScope _scope;
	private readonly ICollection<ElementId> _selection;
	private readonly View? _activeView;
	private readonly Func<string, int, int, bool> _progress;

	public RoomCollector(
		Document doc,
		RoomScope scope,
		ICollection<ElementId> selection,
		View? activeView,
		Func<string, int, int, bool> progress)
	{
		_doc = doc;
		_scope = scope;
		_selection = selection;
		_activeView = activeView;
		_progress = progress;
	}

	/// <summary>The view types whose visible rooms are read.</summary>
	private static readonly HashSet<ViewType> ModelViews = [
		ViewType.FloorPlan,
		ViewType.CeilingPlan,
		ViewType.EngineeringPlan,
		ViewType.AreaPlan,
		ViewType.Section,
		ViewType.Elevation,
		ViewType.Detail,
		ViewType.ThreeD,
	];

	public RoomInput Collect()
	{
		var result = new RoomInput();
		FilteredElementCollector collector;
		switch (_scope)
		{
			case RoomScope.Selection:
				result.ScopeText = $"Current selection ({_selection.Count} picked)";
				// Revit does not accept a collector over an empty id set, so an empty selection
				// returns no rooms.
				if (_selection.Count == 0)
				{
					return result;
				}
				collector = new FilteredElementCollector(_doc, _selection);
				break;
			case RoomScope.ActiveView:
				result.ScopeText = $"Visible in {_activeView?.Name ?? "the active view"}";
				// Schedules, sheets and other view types outside ModelViews give an empty result
				// with only the scope text set.
				if (_activeView == null || !ModelViews.Contains(_activeView.ViewType))
				{
					return result;
				}
				collector = new FilteredElementCollector(_doc, _activeView.Id);
				break;
			default:
				result.ScopeText = "Whole model";
				collector = new FilteredElementCollector(_doc);
				break;
		}

		var elements = collector
			.OfCategory(BuiltInCategory.OST_Rooms)
			.WhereElementIsNotElementType()
			.ToElements();
		for (var i = 0; i < elements.Count; i++)
		{
			// Progress is reported every 200 elements (at 0, 200, 400, ...); a false return
			// cancels the read.
			if (i % 200 == 0 && !_progress.Invoke("Reading rooms", i, elements.Count))
			{
				throw new OperationCanceledException();
			}
			if (elements[i] is not Room room)
			{
				continue;
			}
			// Demolished rooms are skipped.
			if (Ids.IsValid(room.DemolishedPhaseId))
			{
				continue;
			}
			// Rooms in a non primary design option are alternates, not the shown plan.
			if (room.DesignOption is { IsPrimary: false })
			{
				continue;
			}
			// The catch is per room, so one unreadable room does not end the read.
			try
			{
				var area = room.Area;
				if (area <= 0 || room.Location == null)
				{
					// An unplaced room or one Revit has not computed yet; reported apart, not as zero area.
					result.RoomsWithoutArea++;
					result.RoomsWithoutAreaNames.Add(
						$"{room.Number ?? string.Empty} {ElementFacts.Text(room.get_Parameter(BuiltInParameter.ROOM_NAME))}".Trim());
					continue;
				}
				result.Rooms.Add(new RoomItem
				{
					Id = Ids.Value(room.Id),
					Number = room.Number ?? string.Empty,
					Name = ElementFacts.Text(room.get_Parameter(BuiltInParameter.ROOM_NAME)),
					AreaSf = area,
					Level = room.Level?.Name ?? string.Empty,
				});
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException)
			{
				// A room whose values cannot be read is counted apart.
				result.RoomsWithoutArea++;
			}
		}
		// Reports completion, since the loop reports only at multiples of 200.
		_progress.Invoke("Reading rooms", elements.Count, elements.Count);
		return result;
	}
}

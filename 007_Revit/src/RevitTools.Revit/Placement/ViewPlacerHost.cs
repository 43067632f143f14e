/*
 * Serves the View Placer window against one open Revit document: it reads the model, previews and
 * applies placements, lets the user draw a placement area on a sheet, opens a view and reloads a
 * workshared model. Preview and apply both rebuild the plan from a fresh read. Apply goes ahead
 * only when the new plan's fingerprint still matches the one the user confirmed and every element
 * it will write can be obtained through EditGuard. It then places everything in one transaction
 * inside BulkEdit.Run and reads the model again to verify the result. The nested RevitTarget
 * carries out the plan's steps on the document.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Revit.Placement;

/// <summary>
/// The host behind the View Placer window: reads the model, previews and applies placements, and picks
/// placement areas on a sheet. All Revit work on the UI thread; an apply runs inside one BulkEdit.
/// </summary>
internal sealed class ViewPlacerHost : ReportHostBase, IViewPlacerHost
{
	public ViewPlacerHost(UIApplication app, Document doc, Action<ReportHostBase> forget)
		: base(app, doc, forget)
	{
		// Setup is built once here, so ModelName, ModelId and Workshared hold the values the
		// document had when the host was created.
		Setup = new ViewPlacerSetup
		{
			ModelName = doc.Title,
			ModelId = ElementFacts.ModelId(doc).Item1,
			Workshared = doc.IsWorkshared,
		};
	}

	public ViewPlacerSetup Setup { get; }

	public void Read(Func<string, int, int, bool> progress, Action<ReportOutcome<PlacerInventory>> done)
	{
		RunReport(
			"View Placer read",
			_ => PlacerReader.Read(Document, progress),
			i => $"{i.Views.Count} placeable views, {i.Sheets.Count} sheets read",
			done);
	}

	public void Preview(PlacerJob job, Action<ReportOutcome<PlacementPlan>> done)
	{
		// Each preview reads the model again instead of reusing an earlier read, so the plan
		// matches the document as it is at that moment.
		RunReport(
			"View Placer preview",
			_ => job.PlanFor(PlacerReader.Read(Document, job.Progress)),
			p => p.Summary(),
			done);
	}

	public void Apply(PlacerJob job, string confirmedFingerprint, Action<ReportOutcome<PlacerApplyResult>> done)
	{
		RunReport(
			"View Placer apply",
			_ =>
			{
				// This read is kept as the before state that PlacerVerify.Check compares with the
				// read taken after the edit.
				var before = PlacerReader.Read(Document, job.Progress);
				var plan = job.PlanFor(before);
				var result = new PlacerApplyResult { Plan = plan };
				// If the model changed after the user confirmed, the fresh plan's fingerprint
				// differs. The new plan is returned as re-planned with nothing changed, so the
				// user confirms it instead.
				if (!string.Equals(plan.Fingerprint(), confirmedFingerprint, StringComparison.Ordinal))
				{
					result.Replanned = true;
					return result;
				}
				if (!plan.CanApply)
				{
					result.Outcome.Messages.Add("Nothing to apply.");
					return result;
				}
				foreach (var sheet in plan.NewSheets.Where(s => s.Placements.Count > 0))
				{
					// Names are checked before any transaction starts, so a name Revit refuses
					// stops the apply with no partial change. Only new sheets that receive
					// placements are checked.
					if (!NamingUtils.IsValidName(sheet.Number) || !NamingUtils.IsValidName(sheet.Name))
					{
						result.Outcome.Messages.Add(
							$"Nothing was changed: Revit refuses the new sheet number or name {sheet.Number} {sheet.Name}.");
						return result;
					}
				}
				var placed = plan.Rows.Where(r => r.Status == PlacementStatus.Place).ToList();
				// The elements written are the views with status Place and every existing sheet
				// the plan uses. New sheets are left out because they do not exist yet.
				var write = placed.Select(r => Ids.Make(r.ViewId))
					.Concat(plan.UsedSheets.Where(s => !s.New).Select(s => Ids.Make(s.ExistingId!.Value)));
				var guard = EditGuard.Obtain(Document, write);
				// If any of these elements cannot be obtained, the plan is rebuilt from a fresh
				// read and returned with the reason, and nothing is edited.
				if (guard.Missing > 0)
				{
					result.Plan = job.PlanFor(PlacerReader.Read(Document, job.Progress));
					result.Replanned = true;
					result.ReplanReason = EditGuard.LostMessage(guard);
					return result;
				}
				var messages = new List<string>();
				var applied = BulkEdit.Run(
					Document,
					"Setwise: View Placer",
					step =>
					{
						var tx = step("View Placer");
						tx.Start();
						PlaceAll(plan, job.Progress);
						// A commit that does not end as Committed is raised as an exception inside
						// the BulkEdit step.
						if (tx.Commit() != TransactionStatus.Committed)
						{
							throw new InvalidOperationException(BulkEdit.NotCommitted("placements"));
						}
					},
					messages,
					true);
				result.Outcome.Applied = applied;
				result.Outcome.Messages.AddRange(messages);
				var after = PlacerReader.Read(Document, null);
				PlacerVerify.Check(plan, before, after, result.Outcome);
				// If the edit was not applied, Verified is reset to zero whatever Check counted,
				// and the follow-up messages are skipped.
				if (!applied)
				{
					result.Outcome.Verified = 0;
					return result;
				}
				// For example, 10 rows with status Place and 8 verified produce the message "2 of
				// the placed views did not read back…".
				if (result.Outcome.Verified != placed.Count)
				{
					result.Outcome.Messages.Add(
						$"{placed.Count - result.Outcome.Verified} of the placed views did not read back at the planned point; check them in the result report.");
				}
				if (result.Outcome.Larger.Count > 0)
				{
					result.Outcome.Messages.Add(
						$"{result.Outcome.Larger.Count} placed views read back larger than their size before placing; run Viewport Align's overlap check on those sheets.");
				}
				if (result.Outcome.ExistingMoved > 0)
				{
					result.Outcome.Messages.Add(
						$"{result.Outcome.ExistingMoved} viewports or schedules that were already on a sheet are not where they were (View Placer moves none of them); check the sheets.");
				}
				return result;
			},
			r => $"{(r.Replanned ? "re-planned" : r.Outcome.Applied ? "applied" : "not applied")}, {r.Plan?.Summary()}",
			done);
	}

	private void PlaceAll(PlacementPlan plan, Func<string, int, int, bool> progress)
	{
		PlacementApply.Run(plan, new RevitTarget(Document), progress);
	}

	public void PickArea(Action<ReportOutcome<AreaPick>> done)
	{
		// The lambda sets these captured values, and the completion callback reads them to build
		// the outcome, using the returned message as Error.
		AreaPick? pick = null;
		var cancelled = false;
		Act(
			"Draw placement area",
			app =>
			{
				var uiDoc = app.ActiveUIDocument;
				if (uiDoc == null || !uiDoc.Document.Equals(Document))
				{
					return $"Switch to the model \"{Document.Title}\" first.";
				}
				if (uiDoc.ActiveView is not ViewSheet sheet)
				{
					return "Open a sheet with the title block first, then click Draw again.";
				}
				// Among the title blocks on the sheet, the one with the lowest element id is used,
				// so the choice stays the same when a sheet has several.
				var titleBlock = new FilteredElementCollector(Document, sheet.Id)
					.OfCategory(BuiltInCategory.OST_TitleBlocks)
					.OfClass(typeof(FamilyInstance))
					.Cast<FamilyInstance>()
					.OrderBy(f => Ids.Value(f.Id))
					.FirstOrDefault();
				if (titleBlock == null)
				{
					return $"Sheet {sheet.SheetNumber} has no title block; placement areas are kept per title block type.";
				}
				// The origin the area is measured from: the title block insertion point.
				var origin = titleBlock.Location is LocationPoint lp
					? new Vec2(lp.Point.X, lp.Point.Y)
					: Vec2.Zero;
				PickedBox box;
				try
				{
					// PickBox throws when the user presses Esc. That case sets cancelled and
					// returns no message, so it is not reported as an error.
					box = uiDoc.Selection.PickBox(
						PickBoxStyle.Directional,
						"Setwise: click two corners of the placement area (Esc cancels)");
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					cancelled = true;
					return null;
				}
				// The corners are stored relative to the title block origin. A pick from (1.2,
				// 0.5) to (2.0, 1.1) with origin (0.1, 0.1) gives the box (1.1, 0.4) to (1.9,
				// 1.0).
				var area = new Box2(
					box.Min.X - origin.X, box.Min.Y - origin.Y,
					box.Max.X - origin.X, box.Max.Y - origin.Y);
				// A box whose width or height is at or below this small threshold is refused as
				// having no size.
				if (area.Width <= 8.333333333333333e-05 || area.Height <= 8.333333333333333e-05)
				{
					return "The area has no width or height; draw it again.";
				}
				pick = new AreaPick
				{
					TitleBlockType = ElementFacts.FamilyType(Document, titleBlock),
					SheetNumber = sheet.SheetNumber,
					Box = area,
				};
				return null;
			},
			message => done(
				new ReportOutcome<AreaPick> { Result = pick, Error = message, Cancelled = cancelled }));
	}

	public void Open(long id, Action<string> done)
	{
		Act(
			"Open view",
			app =>
			{
				var uiDoc = app.ActiveUIDocument;
				if (uiDoc == null || !uiDoc.Document.Equals(Document))
				{
					return $"Switch to the model \"{Document.Title}\" first.";
				}
				if (Document.GetElement(Ids.Make(id)) is not Autodesk.Revit.DB.View view)
				{
					return "The view no longer exists; click Read model to refresh.";
				}
				uiDoc.RequestViewChange(view);
				return null;
			},
			done);
	}

	public void ReloadLatest(Action<string> done)
	{
		Act(
			"Reload Latest",
			_ =>
			{
				if (!Document.IsWorkshared)
				{
					return "This model is not workshared.";
				}
				Document.ReloadLatest(new ReloadLatestOptions());
				EditGuard.Forget(Document);
				Log.Info($"Reload Latest on {Document.Title} (clicked by the user in the View Placer window)");
				return null;
			},
			done);
	}

	/// <summary>The Revit end of IPlacementTarget for one Document.</summary>
	private sealed class RevitTarget : IPlacementTarget
	{
		private readonly Document _doc;
		/// <summary>
		/// Maps each viewport or schedule instance this target created to its sheet. Only ids in
		/// this map are retyped, measured or moved.
		/// </summary>
		private readonly Dictionary<long, ElementId> _sheetOf = new();

		public RevitTarget(Document doc)
		{
			_doc = doc;
		}

		public long CreateSheet(long titleBlockTypeId, string number, string name)
		{
			// The number and name are set after the sheet is created. Apply has already checked
			// them for every new sheet that receives placements.
			var sheet = ViewSheet.Create(_doc, Ids.Make(titleBlockTypeId));
			sheet.SheetNumber = number;
			sheet.Name = name;
			return Ids.Value(sheet.Id);
		}

		public void Regenerate()
		{
			_doc.Regenerate();
		}

		public Vec2? TitleBlockOrigin(long sheetId)
		{
			var titleBlock = new FilteredElementCollector(_doc, Ids.Make(sheetId))
				.OfCategory(BuiltInCategory.OST_TitleBlocks)
				.OfClass(typeof(FamilyInstance))
				.Cast<FamilyInstance>()
				.OrderBy(f => Ids.Value(f.Id))
				.FirstOrDefault();
			// Returns null when the sheet has no title block or its location is not a point. The
			// lowest-id rule matches the one PickArea uses.
			return titleBlock?.Location is LocationPoint point ? new Vec2(point.Point.X, point.Point.Y) : null;
		}

		public bool IsSchedule(long viewId)
		{
			return _doc.GetElement(Ids.Make(viewId)) is ViewSchedule;
		}

		public long PlaceView(long sheetId, long viewId, Vec2 center)
		{
			var sheet = Ids.Make(sheetId);
			var view = Ids.Make(viewId);
			// Checked first so that a view placed elsewhere or emptied since the preview fails
			// with a readable message naming the view, or giving its id if the element is gone.
			if (!Viewport.CanAddViewToSheet(_doc, sheet, view))
			{
				throw new InvalidOperationException(
					$"Revit cannot place the view {_doc.GetElement(view)?.Name ?? viewId.ToString(CultureInfo.InvariantCulture)} on the sheet (it may have been placed or emptied since the preview).");
			}
			var viewport = Viewport.Create(_doc, sheet, view, new XYZ(center.X, center.Y, 0));
			_sheetOf[Ids.Value(viewport.Id)] = sheet;
			return Ids.Value(viewport.Id);
		}

		public long PlaceSchedule(long sheetId, long viewId, Vec2 point)
		{
			var sheet = Ids.Make(sheetId);
			// A schedule is placed by its insertion point, not by a center, and no placement check
			// runs before it.
			var instance = ScheduleSheetInstance.Create(_doc, sheet, Ids.Make(viewId), new XYZ(point.X, point.Y, 0));
			_sheetOf[Ids.Value(instance.Id)] = sheet;
			return Ids.Value(instance.Id);
		}

		public void SetViewportType(long placedId, long typeId)
		{
			// Only viewports are retyped. Schedule instances and ids this target did not create
			// are skipped without error.
			if (!_sheetOf.ContainsKey(placedId) || _doc.GetElement(Ids.Make(placedId)) is not Viewport viewport)
			{
				return;
			}
			viewport.ChangeTypeId(Ids.Make(typeId));
		}

		public Box2? Box(long placedId)
		{
			if (!_sheetOf.TryGetValue(placedId, out var sheet))
			{
				return null;
			}
			if (_doc.GetElement(Ids.Make(placedId)) is Viewport viewport)
			{
				var outline = viewport.GetBoxOutline();
				return new Box2(
					outline.MinimumPoint.X, outline.MinimumPoint.Y, outline.MaximumPoint.X, outline.MaximumPoint.Y);
			}
			if (_doc.GetElement(Ids.Make(placedId)) is ScheduleSheetInstance schedule)
			{
				// The schedule's rectangle on its sheet: the bounding box of the instance in that sheet view.
				var box = _doc.GetElement(sheet) is Autodesk.Revit.DB.View s ? schedule.get_BoundingBox(s) : null;
				return box == null ? null : new Box2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
			}
			return null;
		}

		public void Move(long placedId, Vec2 delta)
		{
			if (!_sheetOf.ContainsKey(placedId))
			{
				return;
			}
			switch (_doc.GetElement(Ids.Make(placedId)))
			{
				case Viewport viewport:
				{
					// Viewports move by their box center and schedules by their insertion point,
					// with Z kept. A center of (1.0, 0.5) moved by (0.2, -0.1) becomes (1.2, 0.4).
					var center = viewport.GetBoxCenter();
					viewport.SetBoxCenter(new XYZ(center.X + delta.X, center.Y + delta.Y, center.Z));
					break;
				}
				case ScheduleSheetInstance schedule:
				{
					var point = schedule.Point;
					schedule.Point = new XYZ(point.X + delta.X, point.Y + delta.Y, point.Z);
					break;
				}
			}
		}
	}
}

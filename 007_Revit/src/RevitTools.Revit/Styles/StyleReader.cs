using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using RevitTools.Core.Styles;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;
using S = System;

namespace RevitTools.Revit.Styles;

/// <summary>Reads the project's text note and dimension types into a style
/// inventory.
///
/// <para>Properties are read through the built-in parameters of each type,
/// and each read is independent: a parameter a type lacks is left blank
/// rather than failing the whole read.</para>
///
/// <para>Usage is counted by walking every text note and dimension instance.
/// Each occurrence records its view, the sheets that view is placed on and
/// the group it belongs to.</para></summary>
internal static class StyleReader
{
    /// <summary>Text note, dimension and spot dimension types that have a
    /// name.</summary>
    public static List<ElementType> Types(Document doc)
    {
        // Keyed by id so that a type returned by more than one class query is listed once.
        Dictionary<ElementId, ElementType> seen = new();

        foreach (ElementType t in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<ElementType>())
        {
            seen[t.Id] = t;
        }

        foreach (S.Type text in new[] { typeof(DimensionType), typeof(SpotDimensionType) })
        {
            // Each class is collected separately, so a class the collector rejects loses only its
            // own types.
            try
            {
                foreach (ElementType t in new FilteredElementCollector(doc).OfClass(text).Cast<ElementType>())
                {
                    seen[t.Id] = t;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The class cannot be collected - nothing from it.
            }
        }

        // Types whose name is empty or only whitespace are dropped and never reach the inventory.
        return seen.Values.Where(t => !S.String.IsNullOrWhiteSpace(t.Name)).ToList();
    }

    /// <summary>
    /// Builds the inventory and counts every use. Progress gets a label plus done and total counts,
    /// and returning false cancels. With ownership set, every occurrence costs one worksharing
    /// query.
    /// </summary>
    public static StyleInventory Read(Document doc, bool ownership, S.Func<string, int, int, bool>? progress = null)
    {
        // Without a callback the read is never cancelled.
        progress ??= (label, done, total) => true;

        StyleInventory inv = new()
        {
            ModelName = doc.Title,
            Metric = ElementFacts.IsMetric(doc)
        };
        List<ElementType> types = Types(doc);

        // Holds only the types that Describe accepted. Occurrences of any other type fall through
        // to the left-out count below.
        Dictionary<ElementId, StyleType> byId = new();

        foreach (ElementType t in types)
        {
            StyleType? style = Describe(doc, t);
            if (style == null)
            {
                continue;
            }

            inv.Types.Add(style);
            byId[t.Id] = style;
        }

        // The document-level defaults each style may be.
        foreach ((ElementTypeGroup role, string label) in Defaults)
        {
            try
            {
                ElementId id = doc.GetDefaultElementTypeId(role);
                // The default may be an invalid id or an unnamed type, and then nothing is
                // attributed.
                if (byId.TryGetValue(id, out StyleType t))
                {
                    t.OtherUses.Add(label);
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // No default for this role - nothing to attribute.
            }
        }

        // Schedules use text types for their title, header and body.
        foreach (ViewSchedule schedule in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
        {
            // Templates are skipped, so their text types do not appear as schedule uses.
            if (schedule.IsTemplate)
            {
                continue;
            }

            try
            {
                foreach ((ElementId id, string band) in new[]
                {
                    (schedule.TitleTextTypeId, "title text"),
                    (schedule.HeaderTextTypeId, "header text"),
                    (schedule.BodyTextTypeId, "body text")
                })
                {
                    if (id != null && byId.TryGetValue(id, out StyleType? t))
                    {
                        t.OtherUses.Add("Schedule \"" + schedule.Name + "\": " + band);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // The schedule's text types could not be read - nothing counted.
            }
        }

        // Sheet number to every view placed on it, and to the sheet itself.
        Dictionary<ElementId, List<string>> viewSheets = new();

        foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
        {
            // The sheet is keyed to its own number too, so an element whose owner view is the
            // sheet lists that sheet.
            Add(viewSheets, sheet.Id, sheet.SheetNumber);

            // A view placed on several sheets collects every number, and Add keeps each number
            // once.
            foreach (ElementId id in sheet.GetAllPlacedViews())
            {
                Add(viewSheets, id, sheet.SheetNumber);
            }
        }

        Dictionary<ElementId, (string name, string type)> views = new();
        Dictionary<ElementId, string> groupNames = new();

        // (element, kind, typeId) collected once up front so the total is
        // known for the progress report.
        List<(Element element, StyleKind kind, ElementId typeId)> occurrences = new();

        foreach (TextNote note in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
        {
            occurrences.Add((note, StyleKind.Text, note.GetTypeId()));
        }

        // Angular and radial dimensions collect with linear ones; spot
        // dimensions are a class of their own.
        HashSet<ElementId> counted = [];

        foreach (S.Type instance in new[] { typeof(Dimension), typeof(SpotDimension) })
        {
            try
            {
                // The cast requires every collected element, spot dimensions included, to be a
                // Dimension.
                foreach (Dimension d in new FilteredElementCollector(doc).OfClass(instance).WhereElementIsNotElementType().Cast<Dimension>())
                {
                    // Dimensions of category -2000262 are left out.
                    if (d.Category != null && Ids.Value(d.Category.Id) == -2000262L)
                    {
                        continue;
                    }

                    // An instance returned by both class queries is counted once.
                    if (counted.Add(d.Id))
                    {
                        occurrences.Add((d, StyleKind.Dimension, d.GetTypeId()));
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The class cannot be collected - nothing to count.
            }
        }

        int over = 0;

        for (int p = 0; p < occurrences.Count; p++)
        {
            // Reports before every 200th occurrence, starting at zero. With 450 occurrences it
            // reports 0, 200 and 400, and then 450 after the loop. Cancelling throws, so no
            // partial inventory is returned.
            if (p % 200 == 0 && !progress("Reading text notes and dimensions", p, occurrences.Count))
            {
                throw new S.OperationCanceledException();
            }

            (Element element, StyleKind kind, ElementId typeId) = occurrences[p];

            // An occurrence whose type is not in the inventory is counted and
            // left out.
            if (!byId.TryGetValue(typeId, out StyleType? style))
            {
                // This also covers occurrences of unnamed types and of types Describe returned
                // null for.
                over++;
                continue;
            }

            // The owner view is invalid for elements that belong to no view. These get ViewId 0
            // and "(no view)".
            ElementId view = element.OwnerViewId;
            (string viewName, string viewType) = ViewLabel(view);

            StyleInstance use = new()
            {
                Id = Ids.Value(element.Id),
                TypeId = style.Id,
                Kind = kind,
                ViewId = Ids.IsValid(view) ? Ids.Value(view) : 0,
                ViewName = viewName.Length > 0 ? viewName : "(no view)",
                ViewType = viewType
            };

            if (Ids.IsValid(view) && viewSheets.TryGetValue(view, out List<string>? placed))
            {
                use.Sheets.AddRange(placed);
            }

            if (Ids.IsValid(element.GroupId))
            {
                // Group names are cached per group id. An id that does not resolve to a Group gets
                // the label "group <id>".
                if (!groupNames.TryGetValue(element.GroupId, out string? name))
                {
                    name = (doc.GetElement(element.GroupId) as Group)?.Name
                        ?? "group " + Ids.Value(element.GroupId).ToString(CultureInfo.InvariantCulture);

                    groupNames[element.GroupId] = name;
                }

                use.GroupName = name;
            }

            if (element is Dimension dimension)
            {
                try
                {
                    // Locked keeps its default when IsLocked throws.
                    use.Locked = dimension.IsLocked;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Not every dimension locks.
                }
            }

            // Whether the element may be edited, and who owns it.
            if (ownership)
            {
                OwnershipCheck check = EditGuard.Check(doc, element.Id);
                use.Decision = check.Decision;
                use.Owner = check.Owner;
            }

            inv.Instances.Add(use);
        }

        // The final report has done equal to total, and its return value is ignored, so nothing
        // can cancel here.
        progress("Reading text notes and dimensions", occurrences.Count, occurrences.Count);

        if (over > 0)
        {
            // One left out gives "1 dimension has" and three give "3 dimensions have".
            inv.Notes.Add(over + " dimension" + (over == 1 ? " has" : "s have")
                + " a type that is not a text or dimension type (for example alignment labels); left out.");
        }

        return inv;

        // The display name and view type of a view, remembered per id.
        (string name, string type) ViewLabel(ElementId id)
        {
            if (!Ids.IsValid(id))
            {
                return (string.Empty, string.Empty);
            }

            // Ids that are not views are cached too, under the label "(view <id>)", so each id is
            // resolved at most once.
            if (views.TryGetValue(id, out (string name, string type) known))
            {
                return known;
            }

            (string name, string type) result = doc.GetElement(id) is View found
                ? (found is ViewSheet onSheet ? onSheet.SheetNumber + " - " + onSheet.Name : found.Name, found.ViewType.ToString())
                : ("(view " + Ids.Value(id).ToString(CultureInfo.InvariantCulture) + ")", string.Empty);

            views[id] = result;
            return result;
        }
    }

    /// <summary>
    /// Adds a sheet number to the id's list, keeping first-seen order and skipping duplicates.
    /// </summary>
    private static void Add(Dictionary<ElementId, List<string>> map, ElementId id, string sheet)
    {
        if (!map.TryGetValue(id, out List<string>? list))
        {
            list = map[id] = [];
        }

        if (!list.Contains(sheet))
        {
            list.Add(sheet);
        }
    }

    /// <summary>The inventory record for a type: its kind, the dimension
    /// style for dimension types, and the lettering and graphic properties
    /// read from its parameters. Null for a type that is neither.</summary>
    public static StyleType? Describe(Document doc, ElementType t)
    {
        StyleType style = new()
        {
            Id = Ids.Value(t.Id),
            Name = t.Name
        };

        StyleProperties props;

        // Any other element type makes Describe return null, and the caller leaves that type out.
        if (t is TextNoteType text)
        {
            style.Kind = StyleKind.Text;
        }
        else if (t is DimensionType dim)
        {
            style.Kind = StyleKind.Dimension;

            try
            {
                style.DimensionStyle = dim.StyleType.ToString();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // An empty style lets the "Spot" test below fall back to the tick mark.
                style.DimensionStyle = string.Empty;
            }
        }
        else
        {
            return null;
        }

        props = style.Properties;

        props.Font = Text(t, BuiltInParameter.TEXT_FONT);
        props.SizeFeet = Number(t, BuiltInParameter.TEXT_SIZE);
        props.WidthFactor = Number(t, BuiltInParameter.TEXT_WIDTH_SCALE);
        props.Bold = Flag(t, BuiltInParameter.TEXT_STYLE_BOLD);
        props.Italic = Flag(t, BuiltInParameter.TEXT_STYLE_ITALIC);
        props.Underline = Flag(t, BuiltInParameter.TEXT_STYLE_UNDERLINE);

        if (style.Kind == StyleKind.Text)
        {
            props.Transparent = Flag(t, BuiltInParameter.TEXT_BACKGROUND);
            props.Arrowhead = TypeName(doc, t, BuiltInParameter.LEADER_ARROWHEAD);
        }
        else
        {
            // Spot styles name their symbol instead of a tick mark.
            props.Transparent = Flag(t, BuiltInParameter.DIM_TEXT_BACKGROUND);
            // Tries the spot elevation symbol first and the spot slope symbol when that is absent.
            props.TickMark = style.DimensionStyle.StartsWith("Spot", S.StringComparison.Ordinal) ? TypeName(doc, t, BuiltInParameter.SPOT_ELEV_SYMBOL)
                ?? TypeName(doc, t, BuiltInParameter.SPOT_SLOPE_SYMBOL) : TypeName(doc, t, BuiltInParameter.TICK_MARK);
            // The cast holds because only DimensionType reaches this branch.
            props.UnitsFormat = Units((DimensionType)t);
        }

        return style;
    }

    /// <summary>The built-in parameter if the element carries it with a
    /// value, otherwise null.</summary>
    private static Parameter? Get(Element e, BuiltInParameter bip)
    {
        try
        {
            Parameter p = e.get_Parameter(bip);
            // A parameter that exists but has no value is treated the same as a missing one.
            return p != null && p.HasValue ? p : null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // The parameter cannot be read on this element - only this
            // property is left blank.
            return null;
        }
    }

    /// <summary>A parameter read as text: a string parameter as stored, any
    /// other as its display value.</summary>
    private static string? Text(Element e, BuiltInParameter bip)
    {
        Parameter? p = Get(e, bip);
        // A set string parameter holding null becomes empty, so null always means the parameter is
        // absent.
        return p == null ? null : p.StorageType == StorageType.String ? (p.AsString() ?? string.Empty) : p.AsValueString();
    }

    private static double? Number(Element e, BuiltInParameter bip)
    {
        Parameter? p = Get(e, bip);
        // A parameter not stored as a double gives null, not a converted value.
        return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : (double?)null;
    }

    private static bool? Flag(Element e, BuiltInParameter bip)
    {
        Parameter? p = Get(e, bip);
        // Any nonzero integer reads as true.
        return p != null && p.StorageType == StorageType.Integer ? p.AsInteger() != 0 : (bool?)null;
    }

    private static string? TypeName(Document doc, Element e, BuiltInParameter bip)
    {
        Parameter? p = Get(e, bip);

        if (p == null)
        {
            return null;
        }

        if (p.StorageType != StorageType.ElementId)
        {
            return p.AsValueString();
        }

        ElementId id = p.AsElementId();

        // An invalid id, or an id whose element is gone, gives "None". This is distinct from null,
        // which means the parameter is absent.
        return Ids.IsValid(id) ? doc.GetElement(id)?.Name ?? "None" : "None";
    }

    /// <summary>A dimension style's units as a label plus accuracy, or
    /// "Project default" when it uses the project's units.</summary>
    private static string? Units(DimensionType t)
    {
        try
        {
            FormatOptions options = t.GetUnitsFormatOptions();

            if (options == null)
            {
                return null;
            }

            if (options.UseDefault)
            {
                return "Project default";
            }

            // The accuracy is written with the invariant culture and up to eight decimals, so
            // 0.125 gives "0.125" and 1.0 gives "1".
            return LabelUtils.GetLabelForUnit(options.GetUnitTypeId())
                + ", " + options.Accuracy.ToString("0.########", CultureInfo.InvariantCulture);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>The roles a style can be the document default for.</summary>
    private static readonly (ElementTypeGroup role, string label)[] Defaults =
    [
        (ElementTypeGroup.TextNoteType, "Default for new text notes"),
        (ElementTypeGroup.LinearDimensionType, "Default for new linear dimensions"),
        (ElementTypeGroup.AngularDimensionType, "Default for new angular dimensions"),
        (ElementTypeGroup.RadialDimensionType, "Default for new radial dimensions"),
        (ElementTypeGroup.DiameterDimensionType, "Default for new diameter dimensions"),
        (ElementTypeGroup.ArcLengthDimensionType, "Default for new arc length dimensions"),
        (ElementTypeGroup.SpotElevationType, "Default for new spot elevations"),
        (ElementTypeGroup.SpotCoordinateType, "Default for new spot coordinates"),
        (ElementTypeGroup.SpotSlopeType, "Default for new spot slopes")
    ];
}

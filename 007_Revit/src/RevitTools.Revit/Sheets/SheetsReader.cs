using Autodesk.Revit.DB;
using RevitTools.Core.Editing;
using RevitTools.Core.Marks;
using RevitTools.Core.Sheets;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Worksharing;

namespace RevitTools.Revit.Sheets;

/// <summary>
/// Reads the parameters of sheets and title blocks out of Revit
/// and writes verified values back.
/// </summary>
/// <remarks>
/// The read side is view access only. The write side checks
/// ownership first, and refuses a read-only or calculated
/// parameter rather than asking Revit to refuse it mid call.
/// </remarks>
internal static class SheetsReader
{
    /// <summary>Every sheet in the document, placeholders included.</summary>
    public static List<ViewSheet> AllSheets(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .ToList();

    /// <summary>Title block instances grouped by the sheet owning them.</summary>
    public static Dictionary<long, List<FamilyInstance>> TitleBlocksBySheet(Document doc)
    {
        // Keyed by the id value of the view that owns each title block, which ReadSheets then
        // looks up by sheet id.
        var map = new Dictionary<long, List<FamilyInstance>>();
        foreach (var t in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_TitleBlocks)
                     .OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>())
        {
            long owner = Ids.Value(t.OwnerViewId);
            if (!map.TryGetValue(owner, out var list))
            {
                // The first title block seen for an owner creates that owner's list.
                map[owner] = list = new List<FamilyInstance>();
            }

            list.Add(t);
        }

        // Stable order, so a sheet with two title blocks keeps the
        // same one every scan rather than reshuffling.
        foreach (var list in map.Values)
        {
            // Ascending by element id value: ids 512 and 301 sort as 301, 512.
            list.Sort((a, b) => Ids.Value(a.Id).CompareTo(Ids.Value(b.Id)));
        }

        return map;
    }


    /// <summary>The family and type name of an element, as Revit itself shows it.</summary>
    public static string TypeName(Document doc, Element e)
    {
        // An element that is itself a type has no type of its own, so it falls back to the element
        // as the type.
        var type = doc.GetElement(e.GetTypeId()) as ElementType ?? e as ElementType;
        if (type is null)
        {
            // Neither typed nor a type: the element's own name is all there is.
            return e.Name;
        }

        // An empty family name gives the bare type name, without a leading ": ".
        string family = type.FamilyName.Length > 0 ? type.FamilyName + ": " : string.Empty;
        return family + type.Name;
    }

    // =================================================================
    // Reading parameters
    // =================================================================

    /// <summary>The value type of a parameter, mapped to the tool's own enum.</summary>
    public static ValueKind Kind(Parameter p)
    {
        // Any Revit exception while reading the definition maps to Other, so one odd parameter
        // does not stop a whole scan.
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return ValueKind.Text;
                case StorageType.Integer:
                    // Integer storage holds Yes/No, plain integers and enumerations. Yes/No is
                    // tested first.
                    if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        return ValueKind.YesNo;
                    }

                    return p.Definition.GetDataType() == SpecTypeId.Int.Integer
                        ? ValueKind.Integer
                        : ValueKind.Other;   // enumerations and other forms
                case StorageType.Double:
                    // Only a unitless number counts as Number. Measured doubles become Other,
                    // which Write refuses.
                    return p.Definition.GetDataType() == SpecTypeId.Number
                        ? ValueKind.Number
                        : ValueKind.Other;   // lengths, currency and the like
                default:
                    return ValueKind.Other;
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return ValueKind.Other;
        }
    }

    /// <summary>Whether a parameter is read-only, by the one tested rule.</summary>
    public static bool IsReadOnly(Parameter p) =>
        ReadOnlyRule.ParameterRefuses(p.IsReadOnly, p.IsShared, p.UserModifiable);

    /// <summary>The parameter's value as PLAIN text - no units, no grouping.</summary>
    /// <remarks>
    /// Read back and re-entered by a person, so "3.50 m" or
    /// "1,200" would not round trip. The plain form is what
    /// <c>ParsedValue</c> accepts.
    /// </remarks>
    public static string Value(Parameter p, ValueKind kind)
    {
        // A parameter with no value reads as empty, not as "0" or "No".
        if (!p.HasValue)
        {
            return string.Empty;
        }

        switch (kind)
        {
            case ValueKind.Text:
                return p.AsString() ?? string.Empty;
            case ValueKind.Integer:
                return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
            case ValueKind.YesNo:
                // Any stored integer other than 1 reads as "No".
                return p.AsInteger() == 1 ? "Yes" : "No";
            case ValueKind.Number:
                // G15 writes at most 15 significant digits and no group separators, e.g. 1200.5
                // gives "1200.5".
                return p.AsDouble().ToString("G15", System.Globalization.CultureInfo.CurrentCulture);
            default:
                // Displayed read-only, so the project's own formatting
                // is right here. Text parameters are read as their
                // stored string, everything else as Revit formats it.
                return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? string.Empty;
        }
    }

    /// <summary>
    /// A stable identity for a parameter - across the several
    /// parameters that may share one display name.
    /// </summary>
    public static string Identity(Parameter p)
    {
        // The prefixes keep the three kinds apart, so a shared, a built-in and a named parameter
        // never collide on one identity.
        if (p.IsShared)
        {
            // Shared parameters carry a GUID, which survives renames.
            return "g:" + p.GUID.ToString("D");
        }

        long id = Ids.Value(p.Id);
        // A negative id marks a built-in parameter, e.g. id -5 gives "b:-5". Other parameters are
        // keyed by name, so two of them with one name share an identity and Find returns the
        // first.
        return id < 0
            ? "b:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)  // built-in
            : "n:" + p.Definition.Name;                                              // family or project
    }

    /// <summary>The kind of parameter, as the tool presents it.</summary>
    public static string KindText(Parameter p)
    {
        if (!p.IsShared)
        {
            // The same negative-id test as Identity, so the column and the identity agree.
            return Ids.Value(p.Id) < 0 ? "Built-in" : "Family or project";
        }

        // Told apart in the column as well as on the identity.
        return "Shared";
    }

    /// <summary>Built-in parameters kept out of the grid.</summary>
    private static readonly System.Collections.Generic.HashSet<long> NotFillable = new()
    {
        -1007401L,
        -1007400L,
        -1002001L,
        -1002002L,
        -1002001L,
        -1002051L,
        -1002050L,
        -1002052L,
    };

    /// <summary>Whether a parameter belongs in the grid at all.</summary>
    private static bool Fillable(Parameter p) =>
        !NotFillable.Contains(Ids.Value(p.Id)) && p.Definition is not null;

    /// <summary>The parameters of an element that carry a definition.</summary>
    /// <remarks>
    /// An unreadable slot is skipped by the null test.
    /// </remarks>
    private static IEnumerable<Parameter> Parameters(Element e)
    {
        foreach (Parameter? parameter in e.Parameters)
        {
            // A null entry or one without a definition is skipped here rather than failing later
            // on Definition.Name.
            if (parameter?.Definition is not null)
            {
                yield return parameter;
            }
        }
    }

    /// <summary>A parameter by its identity, or <c>null</c>.</summary>
    public static Parameter? Find(Element e, string identity) =>
        Parameters(e).FirstOrDefault(p => Identity(p) == identity);

    /// <summary>
    /// A parameter by display name - FIRST CASE-SENSITIVE, then
    /// ignoring case. A mapping column never shows identities,
    /// so this is how the target is resolved by name.
    /// </summary>
    public static Parameter? FindByName(Element e, string name)
    {
        // Only fillable parameters are matched. An exact match wins even when a differently cased
        // name comes earlier, e.g. "Drawn By" against "Drawn by".
        List<Parameter> all = Parameters(e).Where(Fillable).ToList();
        return all.FirstOrDefault(p => string.Equals(p.Definition.Name, name, StringComparison.Ordinal))
            ?? all.FirstOrDefault(p => string.Equals(p.Definition.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One parameter as the tool describes it.</summary>
    private static ParameterInfo Info(Parameter p)
    {
        // The reason text is set only for a read-only parameter and is empty otherwise.
        bool readOnly = IsReadOnly(p);
        return new ParameterInfo
        {
            Name = p.Definition.Name,
            Kind = Kind(p),
            ReadOnly = readOnly,
            ReadOnlyReason = readOnly ? "Read-only (set by Revit, a formula or a reporting parameter)" : string.Empty,
        };
    }

    // =================================================================
    // Building the model the window holds
    // =================================================================

    /// <summary>The document's sheets and title block families, as the tool sees them.</summary>
    public static SheetModel ReadSheets(Document doc,
        Func<string, int, int, bool>? progress = null)
    {
        var model = new SheetModel();

        // Every title block type is listed, including types no sheet uses. Those keep a UseCount
        // of 0.
        foreach (var symbol in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_TitleBlocks)
                     .OfClass(typeof(FamilySymbol))
                     .Cast<FamilySymbol>())
        {
            model.TitleBlocks.Add(new TitleBlockType
            {
                Id = Ids.Value(symbol.Id),
                Family = symbol.FamilyName,
                Type = symbol.Name,
            });
        }

        // Natural order, so "A2" sorts before "A10".
        model.TitleBlocks.Sort((a, b) => NaturalComparer.Instance.Compare(a.Display, b.Display));

        List<ViewSheet> sheets = AllSheets(doc);
        Dictionary<long, List<FamilyInstance>> titleBlocks = TitleBlocksBySheet(doc);

        // How many sheets use each title block family - read here,
        // not in the window, which is never handed the document.
        var usage = new Dictionary<long, int>();
        // Each placed title block instance adds one to its type's count.
        foreach (long typeId in titleBlocks.Values.SelectMany(l => l)
                     .Select(t => Ids.Value(t.GetTypeId())))
        {
            usage[typeId] = usage.TryGetValue(typeId, out int c) ? c + 1 : 1;
        }

        foreach (var type in model.TitleBlocks)
        {
            // A type with no placed instance gets 0 rather than being left out.
            type.UseCount = usage.TryGetValue(type.Id, out int c) ? c : 0;
        }

        // Collected as the sheets are read, then reordered - a
        // parameter can first appear on a later sheet, so it cannot
        // be added in place.
        var parameters = new Dictionary<string, ParameterInfo>(StringComparer.Ordinal);

        for (int i = 0; i < sheets.Count; i++)
        {
            // Progress is reported on sheets 0, 25, 50 and so on. A false return cancels the whole
            // read by throwing.
            if (progress is not null && i % 25 == 0 && !progress("Reading sheets", i, sheets.Count))
            {
                throw new OperationCanceledException();
            }

            ViewSheet sheet = sheets[i];
            // A sheet without the SHEET_SCHEDULED parameter counts as appearing in the sheet list,
            // since null compares unequal to 0.
            var existing = new ExistingSheet
            {
                Id = Ids.Value(sheet.Id),
                Number = sheet.SheetNumber,
                Name = sheet.Name,
                IsPlaceholder = sheet.IsPlaceholder,
                AppearsInSheetList = sheet.get_Parameter(BuiltInParameter.SHEET_SCHEDULED)?.AsInteger() != 0,
            };

            // A sheet with no title block leaves TitleBlock unset.
            if (titleBlocks.TryGetValue(existing.Id, out var tbs))
            {
                // Type names are listed in title block id order, with duplicates dropped, e.g. two
                // identical blocks show once.
                existing.TitleBlock = string.Join("; ", tbs.Select(t => TypeName(doc, t)).Distinct(StringComparer.Ordinal));
            }

            // Read-only for a non-owning user - fail fast instead of
            // at write time.
            OwnershipCheck oc = EditGuard.Check(doc, sheet.Id);
            // The ownership decision is read for every sheet, whatever the user later edits.
            existing.Decision = oc.Decision;
            existing.Owner = oc.Owner;

            foreach (Parameter p in Parameters(sheet).Where(Fillable))
            {
                ParameterInfo info = Info(p);
                // The first sheet that carries a name supplies its ParameterInfo.
                if (!parameters.ContainsKey(info.Name))
                {
                    parameters[info.Name] = info;
                }

                // When one sheet has two fillable parameters with the same name, the first one's
                // value is kept.
                if (!existing.Values.ContainsKey(info.Name))
                {
                    existing.Values[info.Name] = Value(p, info.Kind);
                }
            }

            model.Sheets.Add(existing);
        }

        // Natural order by name, independent of the order in which the sheets were read.
        model.SheetParameters.AddRange(parameters.Values
            .OrderBy(p => p.Name, NaturalComparer.Instance));

        return model;
    }

    // =================================================================
    // Writing
    // =================================================================

    /// <summary>Writes one parameter from a verified value.</summary>
    public static void Write(Parameter p, ParsedValue v, string what)
    {
        // A reporting parameter that slipped through is reported,
        // not crashed through: Set() throws on read-only.
        if (IsReadOnly(p))
        {
            // This check runs before any Set call, so nothing is attempted on a refused parameter.
            throw new InvalidOperationException(what + " is read-only.");
        }

        // Ignored return values are how silent no-ops happen.
        bool ok;
        switch (v.Kind)
        {
            case ValueKind.Text:
                ok = p.Set(v.Text ?? string.Empty);
                break;
            case ValueKind.Integer:
            // Yes/No is written as its integer, through the same path as Integer.
            case ValueKind.YesNo:
                ok = p.Set((int)v.Integer);
                break;
            case ValueKind.Number:
                ok = p.Set(v.Number);
                break;
            // Other covers measured and enumerated values, which this tool never writes.
            default:
                throw new InvalidOperationException(what + " cannot be written by this tool.");
        }

        // Set returning false is turned into an error naming the parameter.
        if (!ok)
        {
            throw new InvalidOperationException("Revit did not accept the value \"" + v.Text + "\" for " + what + ".");
        }
    }
}

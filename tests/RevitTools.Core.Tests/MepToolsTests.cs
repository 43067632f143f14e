/*
 * Tests the MEP tool engines on plain input objects. They cover duct and pipe weights by system,
 * device counts per sheet, fixture units and demand gpm, outside air per room, and open connector
 * ends. They also cover duct velocity and friction checks, diffuser airflow by system, and the
 * notes each engine gives for an empty scope.
 */
using RevitTools.Core.DeviceCount;
using RevitTools.Core.Diffusers;
using RevitTools.Core.DuctCheck;
using RevitTools.Core.Fixtures;
using RevitTools.Core.OpenEnds;
using RevitTools.Core.OutsideAir;
using RevitTools.Core.Takeoff;
using Xunit;

namespace RevitTools.Core.Tests;

public class MepToolsTests
{
    [Fact]
    public void TakeoffWeighsDuctAndPipeBySystemFromTheWeightRules()
    {
        // The rules are confirmed and use the "2 in" pressure class, which matches the one gauge
        // table. Pipe type "Standard" maps to the Steel Sch 40 table, which has only a 2 in row.
        var rules = new WeightRules
        {
            Confirmed = true, PressureClass = "2 in", FittingMode = FittingCountRule.Estimate,
            DuctGauges = { new GaugeTable { PressureClass = "2 in", Rows = { new GaugeRow { UpToIn = 30, Gauge = 24, LbPerSf = 1.156 } } } },
            PipeTables = { new PipeTable { Name = "Steel Sch 40", Rows = { new PipeRow { NominalIn = 2, LbPerFt = 3.65, InsideDiameterIn = 2.067 } } } },
            PipeTypeTables = { ["Standard"] = "Steel Sch 40" },
        };
        // A 12 x 12 in duct has a 48 in (4 ft) perimeter, so 10 ft of it is 40 sf, within the
        // gauge row for sizes up to 30 in.
        var duct = new TakeoffItem { Id = 1, Kind = TakeoffKind.Duct, Shape = DuctShape.Rectangular, WidthIn = 12, HeightIn = 12, LengthFt = 10, SystemAbbreviation = "SA" };
        var input = new TakeoffInput { Items =
        {
            duct,
            new TakeoffItem { Id = 2, Kind = TakeoffKind.Pipe, DiameterIn = 2, LengthFt = 20, PipeType = "Standard", SystemAbbreviation = "CHWS" },
            // No 3 in row in the table: counted, never weighed as 0 lb.
            new TakeoffItem { Id = 3, Kind = TakeoffKind.Pipe, DiameterIn = 3, LengthFt = 5, PipeType = "Standard", SystemAbbreviation = "CHWS" },
        } };

        // There is one row per system, then a duct total and a pipe total.
        var rows = TakeoffEngine.Table(input, new[] { TakeoffGroup.System }, rules);

        Assert.Equal(new[] { "SA", "CHWS", "Duct total", "Pipe total" }, rows.Select(r => r.Label));
        // 40 sf x 1.156 lb/sf = 46.24 lb.
        Assert.Equal(40 * 1.156, rows[0].WeightLb, 6);
        // Only the 2 in pipe is weighed: 20 ft x 3.65 lb/ft = 73 lb.
        Assert.Equal(20 * 3.65, rows[1].WeightLb, 6);
        // CHWS counts both pipes and 20 + 5 = 25 ft, with the 3 in pipe as its one piece without a
        // rule.
        Assert.Equal((2, 1, 25.0), (rows[1].Pieces, rows[1].NoRule, rows[1].LengthFt));
        var report = TakeoffReport.Build(input, new[] { TakeoffGroup.System }, TakeoffEngine.CountKinds.ToList(), CountBy.Sheet, false, rules, new Reports.RunContext());
        Assert.Contains(new KeyValuePair<string, string>("Setting: Group by", "System (SA, RA, CHWS...)"), report.Summary);
        // The report row shows 10 ft, 40 sf and the weight rounded to 46.2 lb.
        Assert.Equal(new object[] { "SA", 10.0, 40.0, 0.0, 0.0, 46.2, 0, 1 }, report.Tables[0].Rows[0]);

        rules.Confirmed = false;
        // Unconfirmed rules give no weight at all, and the table shows "Off" in place of a number.
        Assert.Null(TakeoffEngine.Measure(duct, rules).WeightLb);
        Assert.Equal("Off", TakeoffEngine.Table(input, new[] { TakeoffGroup.System }, rules)[0].WeightText(rules.Confirmed));
    }

    [Fact]
    public void DeviceCountSumsSheetsAndKeepsTheUniqueCount()
    {
        var input = new DeviceCountInput();
        input.Sheets.Add(new CountSheet { Id = 100, Number = "FA-101" });
        input.Sheets.Add(new CountSheet { Id = 200, Number = "FA-102" });
        input.Views.Add(new CountView { Id = 10, SheetId = 100, Name = "L1 plan" });
        input.Views.Add(new CountView { Id = 20, SheetId = 200, Name = "L1 enlarged" });
        foreach (var (key, type) in new[] { ("a", "Horn : Wall"), ("b", "Horn : Wall"), ("c", "Strobe : Ceiling") })
            input.Devices.Add(new DeviceInfo { Key = key, Id = key[0], CategoryName = "Fire Alarm Devices", FamilyType = type, Level = "L1" });
        foreach (var (view, key) in new[] { (10L, "a"), (20L, "a"), (10L, "b") })
            input.Sightings.Add(new Sighting { ViewId = view, ElementKey = key });

        // View 10 is on FA-101 and view 20 is on FA-102. Device a is seen in both views, b only in
        // view 10, and c in neither.
        var result = DeviceCountEngine.Run(input, new DeviceCountOptions());

        Assert.Equal(new[] { "FA-101", "FA-102" }, result.Columns.Select(c => c.Title));
        // The Horn : Wall row counts a and b on FA-101, and a again on FA-102.
        Assert.Equal(new[] { 2, 1 }, result.Rows[0].Counts);
        // The sheet counts add up to 3, but a is one element, so only 2 are unique; c is on no
        // sheet in scope.
        Assert.Equal("3 counted on 2 sheets (sum of sheets); 2 unique elements of 3 in scope (1 on no sheet in scope).",
            DeviceCountEngine.Summary(result));
    }

    [Fact]
    public void FixtureUnitsAndGpmComeFromTheValuesAndTheDemandCurve()
    {
        var values = new FixtureValues();
        values.Fixtures.Rows.Add(new FixtureRow { Name = "Water closet", DfuText = "4", WsfuText = "5", ValveText = "yes", Match = "WC, toilet" });
        values.Fixtures.Rows.Add(new FixtureRow { Name = "Lavatory", DfuText = "1", WsfuText = "1" });
        values.Curve.Rows.Add(new CurveRow { WsfuText = "10", TankText = "8", ValveText = "27" });
        values.Curve.Rows.Add(new CurveRow { WsfuText = "20", TankText = "14", ValveText = "35" });
        var input = new FixtureInput();
        foreach (var (name, level) in new[] { ("Toilet - Floor : WC-1", "L1"), ("Lavatory : Oval", "L1"), ("Lavatory : Oval", "L2"), ("Mop sink", "L2") })
            input.Items.Add(new FixtureItem { Name = name, Level = level });

        // The toilet counts as a water closet (4 dfu, 5 wsfu, flush valve), while the mop sink
        // matches no row.
        var result = FixtureEngine.Run(input, values, FixtureGroup.Level);

        Assert.Equal(new[] { "L1", "L2" }, result.Rows.Select(r => r.Group));
        // L1 holds the toilet and one lavatory: 4 + 1 = 5 dfu and 5 + 1 = 6 wsfu, and it uses the
        // valve.
        Assert.Equal((5.0, 6.0, true), (result.Rows[0].Dfu, result.Rows[0].Wsfu, result.Rows[0].UsedValve));
        // Below the first curve point of 10 wsfu, gpm is taken in proportion: 27 x 6 / 10 = 16.2.
        Assert.Equal(27 * 6 / 10.0, result.Rows[0].Gpm!.Value, 6); // flush valve curve
        // L2 has only a lavatory and no valve, so the tank column applies: 8 x 1 / 10 = 0.8.
        Assert.Equal(8 * 1 / 10.0, result.Rows[1].Gpm!.Value, 6);  // flush tank curve
        Assert.Equal((3, 1, 6.0), (result.Counted, result.LeftOut, result.Dfu));
        // The total of 7 wsfu uses the valve column because a flush valve is in it: 27 x 7 / 10 =
        // 18.9.
        Assert.Equal(27 * 7 / 10.0, result.Gpm!.Value, 6);
        Assert.Equal("Left out: no fixture value matches", result.Kinds.Single(k => k.Name == "Mop sink").Note);
    }

    [Fact]
    public void OutsideAirForRoomsFromTheRateTable()
    {
        var rates = new RateTable();
        rates.Rows.Add(new RateRow { Name = "Classroom", RpText = "10", RaText = "0.12", PeopleText = "35" });
        rates.Rows.Add(new RateRow { Name = "Office", RpText = "5", RaText = "0.06", PeopleText = "5" });
        var input = new RoomInput();
        foreach (var (id, name, area) in new[] { (1L, "Classroom 101", 1000.0), (2L, "Office", 200.0), (3L, "Storage", 50.0), (4L, "Corridor", 100.0) })
            input.Rooms.Add(new RoomItem { Id = id, Number = id.ToString(), Name = name, AreaSf = area });
        // Room 4 is given the office type by choice, matched despite the lower case, and 2 people.
        var choices = new Dictionary<long, RoomChoice> { [4] = new RoomChoice { TypeName = "office", People = 2 } };

        var result = OutsideAirEngine.Run(input, rates, choices);

        // The table's people value is per 1000 sf. The classroom gets 35 people: 10 x 35 + 0.12 x
        // 1000 = 470. The office gets 1: 5 x 1 + 0.06 x 200 = 17. The corridor gets 5 x 2 + 0.06 x
        // 100 = 16.
        Assert.Equal(new[] { 470.0, 17, 0, 16 }, result.Rows.Select(r => Math.Round(r.OaCfm, 6))); // Rp x people + Ra x area
        // A room whose type is in no row of the table is left out of the total, and said so.
        Assert.Equal(LeftOutReason.NoType, result.Rows[2].LeftOut);
        // Three rooms add up to 470 + 17 + 16 = 503 cfm, and storage is the one left out.
        Assert.Equal((3, 1, 503.0), (result.Counted, result.LeftOut, OutsideAirEngine.ShownOaCfm(result)));
    }

    [Fact]
    public void OpenEndsAreFoundAndAnAcceptedOneIsListedApart()
    {
        // Each partner count makes one duct connector, spaced 1 apart along x from the element's
        // x; a count of 0 is an unconnected end.
        EndElement Element(long id, EndElementKind kind, string system, double x, params int[] partners) => new EndElement
        {
            Id = id, Kind = kind, SystemName = system, Level = "L1",
            Connectors = partners.Select((p, i) => new EndConnector { Id = i, Domain = EndDomain.Duct, PhysicalPartners = p, X = x + i }).ToList(),
        };
        var input = new OpenEndsInput { Elements =
        {
            Element(1, EndElementKind.Curve, "SA-1", 0, 0, 1),
            Element(2, EndElementKind.Curve, "SA-1", 0.05, 0),   // 0.6 in from element 1: a near miss
            Element(3, EndElementKind.Curve, "SA-1", 50, 0),
            Element(4, EndElementKind.AirTerminal, "", 80, 1),   // connected, but on no system
            Element(5, EndElementKind.Curve, "SA-1", 90, 1, 1),
        } };

        // The open ends of element 1 at x = 0 and element 2 at 0.05 are close enough to be near
        // misses. Element 3's end is open and alone, element 4 is connected but has no system
        // name, and element 5 is fully connected, so it is not listed.
        var result = OpenEndsEngine.Run(input, new OpenEndsOptions { NearMiss = true });
        var store = new AcceptedEnds("model-1", "Model");
        store.Accept(result.Rows.Single(r => r.ElementId == 3).Key, "Capped for phase 2", "h-rmep", new DateTime(2026, 12, 10));
        OpenEndsEngine.ApplyAccepted(result, store);

        // The accepted element 3 stays in Rows.
        Assert.Equal(new long[] { 1, 2, 3, 4 }, result.Rows.Select(r => r.ElementId));
        // Both near-miss ends count, and element 3 no longer counts as open once it is accepted.
        Assert.Equal((2, 0, 1), (result.Count(EndReason.NearMiss), result.Count(EndReason.Open), result.Count(EndReason.NoSystem)));
        Assert.Equal("Capped for phase 2", result.AcceptedRows.Single().AcceptedNote);
        // Open holds the three rows that were not accepted: 1, 2 and 4.
        Assert.Equal(3, result.Open.Count());
    }

    [Fact]
    public void DuctCheckFlagsDuctsOverTheLimitsAndSkipsThoseWithoutAirflow()
    {
        var input = new DuctInput();
        input.Items.Add(new DuctItem { Id = 1, System = "SA-1", Cfm = 1000, VelocityFpm = 1800, FrictionInWg = 0.08 });
        input.Items.Add(new DuctItem { Id = 2, System = "RA-1", Cfm = 500, VelocityFpm = 900, FrictionInWg = 0.15 });
        input.Items.Add(new DuctItem { Id = 3, System = "SA-1", Cfm = 400, VelocityFpm = 700, FrictionInWg = 0.05 });
        input.Items.Add(new DuctItem { Id = 4, System = "SA-1" });

        // With the default limits, 1800 fpm is over the velocity limit and 0.15 in wg is over the
        // friction limit; 900 fpm and 0.08 in wg are not.
        var result = DuctCheckEngine.Run(input, new DuctLimits());

        Assert.Equal(new[] { "Friction", "Velocity" }, result.Rows.Select(DuctCheckEngine.Over));
        Assert.Equal(new long[] { 2, 1 }, result.Rows.Select(r => r.Item.Id));
        // The duct with no airflow value is skipped, not checked.
        Assert.Equal((3, 1), (result.Checked, result.Skipped));
    }

    [Fact]
    public void DiffusersAreCountedAndTheirAirflowSummedBySystem()
    {
        var input = new DiffuserInput();
        foreach (var (system, kind, cfm) in new (string, string, double?)[] { ("SA-1", "Supply Air", 200), ("SA-1", "Supply Air", 200), ("SA-1", "Supply Air", null),
                     ("OA-1", "Supply Air", 150), ("EA-1", "Exhaust Air", 100), ("", "Return Air", 50) })
            input.Items.Add(new DiffuserItem { SystemName = system, Classification = kind, Cfm = cfm });

        // SA-1 has three terminals, one with no airflow, so its total is 200 + 200 = 400 cfm; the
        // return terminal with an empty system name goes under NoSystem.
        var result = DiffuserEngine.Run(input);

        Assert.Equal(new (string, int, double)[] { ("SA-1", 3, 400), (DiffuserEngine.NoSystem, 1, 50), ("OA-1", 1, 150), ("EA-1", 1, 100) },
            result.Systems.Select(s => (s.System, s.Terminals, s.Cfm)));
        // The supply total is 400, so OA-1's 150 cfm, though classed Supply Air, is not in it.
        Assert.Equal(400, result.Total(AirKind.Supply).Cfm);
        Assert.Equal("1 has no airflow value", DiffuserEngine.SystemNote(result.Systems[0]));
    }

    [Fact]
    public void AnEmptyScopeIsSaidToBeEmptyNotCountedAsZero()
    {
        // NothingSelected gives its own note and no other.
        var fixtures = FixtureEngine.Run(new FixtureInput { NothingSelected = true }, new FixtureValues(), FixtureGroup.Level);
        Assert.Equal(new[] { FixtureEngine.NothingSelectedNote }, FixtureEngine.Notes(fixtures));
        // Empty inputs give a summary that says nothing was found, not a row of zeros.
        Assert.StartsWith("Nothing found", DeviceCountEngine.Summary(DeviceCountEngine.Run(new DeviceCountInput(), new DeviceCountOptions())));
        Assert.StartsWith("Nothing found", OpenEndsEngine.Summary(OpenEndsEngine.Run(new OpenEndsInput(), new OpenEndsOptions())));
        Assert.Equal(new[] { OutsideAirEngine.NoRooms }, OutsideAirEngine.Notes(OutsideAirEngine.Run(new RoomInput(), new RateTable())));
    }
}

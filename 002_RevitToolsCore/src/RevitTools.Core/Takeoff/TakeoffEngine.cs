using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Takeoff
{
    /// <summary>
    /// The arithmetic of the takeoff, with no Revit API in it, so every formula can be read here and rerun on any number.
    ///
    /// The geometry is measured from the model (a run's own length, or a fitting's outside surface read from its
    /// faces). Sheet metal weight follows the duct gauge table, pipe follows the pipe type's weight table, and a
    /// fabrication part's own weight is taken as it is. Every line of the working is kept, so the takeoff can be checked.
    /// </summary>
    public static class TakeoffEngine
    {
        /// <summary>The surface, length of insulation and weight of one piece, and the working that produced them.</summary>
        public static ItemMeasure Measure(TakeoffItem i, WeightRules rules)
        {
            ItemMeasure m = new ItemMeasure();

            switch (i.Kind)
            {
                case TakeoffKind.Duct:
                    Duct(i, rules, m);
                    break;
                case TakeoffKind.DuctFitting:
                    DuctFitting(i, rules, m);
                    break;
                case TakeoffKind.FlexDuct:
                    m.Steps.Add(new MeasureStep("Length of flex duct, read from the model", TakeoffText.PieceFeet(i.LengthFt)));
                    m.Steps.Add(new MeasureStep("Flex duct is measured by length only (no area or weight)", "-"));
                    m.Rule = "Flex duct: length only";
                    // Both lines are geometry, and no weight or rule flag is set here.
                    m.GeometrySteps = m.Steps.Count;
                    break;
                case TakeoffKind.Pipe:
                    Pipe(i, rules, m);
                    break;
                case TakeoffKind.PipeFitting:
                    PipeFitting(i, rules, m);
                    break;
            }

            // Taken before Insulation runs, so that its step can be told apart from the weight
            // steps when weights are off.
            int beforeInsulation = m.Steps.Count;
            Insulation(i, m);

            // Weights off until the weight rules are confirmed: the weight is not worked out at all, so the steps
            // that were added for it go too. The geometry and the insulation stay, and the line says that the weight is off.
            if (!rules.Confirmed && (m.WeightLb.HasValue || m.NoRule || m.InAllowance))
            {
                // The geometry steps are kept, followed by the insulation steps.
                List<MeasureStep> weight = m.Steps.Skip(beforeInsulation).ToList();
                // Kept are the steps up to GeometrySteps, and the list named weight holds the
                // insulation steps added after beforeInsulation, so only the weight steps in
                // between are dropped. Math.Min keeps the head inside the steps that were there
                // before insulation. PipeFitting sets no GeometrySteps, so what is kept of its
                // steps rests on the value ItemMeasure starts with.
                List<MeasureStep> head = m.Steps.Take(Math.Min(m.GeometrySteps, beforeInsulation)).ToList();
                m.Steps.Clear();
                m.Steps.AddRange(head);
                m.Steps.AddRange(weight);
                // Cleared so that Sum neither adds a weight nor counts the piece as weighed, no
                // rule or in the allowance.
                m.WeightLb = null;
                m.NoRule = false;
                m.InAllowance = false;
                m.Rule = "Weights off";
                m.Steps.Add(new MeasureStep("Weights are off until the weight rules are reviewed", "Off"));
            }

            return m;
        }

        /// <summary>The distance around a profile, in feet.</summary>
        public static double DuctPerimeterFt(DuctShape shape, double w, double h, double d)
        {
            switch (shape)
            {
                case DuctShape.Rectangular:
                    // For example, 24 x 12 in gives 2 x 36 / 12 = 6 ft.
                    return 2.0 * (w + h) / 12.0;
                case DuctShape.Round:
                    return Math.PI * d / 12.0;
                case DuctShape.Oval:
                    double a = Math.Max(w, h), b = Math.Min(w, h);
                    // For example, a 24 x 12 in oval gives pi x 12 + 2 x 12 = 61.7 in, or 5.14 ft.
                    return (Math.PI * b + 2.0 * (a - b)) / 12.0; // two half circles of the minor axis and the straights
                default:
                    return 0;
            }
        }

        /// <summary>The largest side of the run: the diameter for a round one, the larger of width and height for the rest.</summary>
        private static double LargestSide(TakeoffItem i)
        {
            return i.Shape == DuctShape.Round ? i.DiameterIn : Math.Max(i.WidthIn, i.HeightIn);
        }

        private static string In(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture) + " in"; }
        private static string Ft(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture) + " ft"; }
        private static string Pct(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        /// <summary>One decimal, the way the other weight lines are written.</summary>
        private static string LbExact(double v) { return v.ToString("#,0.#", CultureInfo.InvariantCulture) + " lb"; }

        /// <summary>Sheet metal: the gauge's weight per square foot over the area, with a share for seams and joints.</summary>
        private static void Duct(TakeoffItem i, WeightRules rules, ItemMeasure m)
        {
            double perimeterFt = DuctPerimeterFt(i.Shape, i.WidthIn, i.HeightIn, i.DiameterIn);
            // For example, 6 ft of perimeter over a 10 ft run is 60 sf.
            m.AreaSf = perimeterFt * i.LengthFt;

            m.Steps.Add(new MeasureStep("Length of straight duct, read from the model", TakeoffText.PieceFeet(i.LengthFt)));
            string shapeFormula = i.Shape == DuctShape.Rectangular ? "2 x (" + TakeoffText.Dim(i.WidthIn) + " + " + TakeoffText.Dim(i.HeightIn) + ") in"
                : i.Shape == DuctShape.Round ? "pi x " + TakeoffText.Dim(i.DiameterIn) + " in"
                : i.Shape == DuctShape.Oval ? "flat oval " + TakeoffText.Dim(i.WidthIn) + " x " + TakeoffText.Dim(i.HeightIn) + " in"
                : "unknown shape";
            m.Steps.Add(new MeasureStep("Perimeter: " + shapeFormula, Ft(Math.Round(perimeterFt, 2))));
            m.Steps.Add(new MeasureStep("Surface area: length x perimeter", TakeoffText.Sf(m.AreaSf)));
            // Set after the geometry and before any weight step: the weights-off branch in Measure
            // keeps exactly these.
            m.GeometrySteps = m.Steps.Count;

            // A fabrication part already carries a weight. Where it is there, it replaces every approximation below.
            if (i.KnownWeightLb.HasValue)
            {
                m.WeightLb = i.KnownWeightLb.Value;
                m.Rule = "Weight from Revit (fabrication part)";
                m.Steps.Add(new MeasureStep("Weight Revit holds for this fabrication part", LbExact(m.WeightLb.Value)));
                return;
            }

            GaugeTable table = rules.Gauges;
            GaugeRow row = table?.For(LargestSide(i));
            // Zero area also counts as no rule rather than a zero weight. That covers no length,
            // or a shape DuctPerimeterFt returns 0 for.
            if (row == null || m.AreaSf <= 0)
            {
                m.NoRule = true;
                m.Rule = "No duct gauge table";
                m.Steps.Add(new MeasureStep("No duct gauge rule applies", "no rule"));
                return;
            }

            // For example, 60 sf at 1.0 lb/sf is 60 lb before seams.
            double bareLb = m.AreaSf * row.LbPerSf;
            m.Steps.Add(new MeasureStep(
                "Gauge for a largest side of " + In(LargestSide(i)) + " at " + table.PressureClass + ": " + row.Gauge + " ga",
                row.LbPerSf.ToString("0.000", CultureInfo.InvariantCulture) + " lb/sf"));
            m.Steps.Add(new MeasureStep("Bare sheet weight: area x lb/sf", LbExact(bareLb)));

            double seamsLb = bareLb * rules.SeamAllowancePct / 100.0;
            // The step is listed only when it adds weight, so a zero percentage leaves the bare
            // weight with no seam line.
            if (seamsLb > 0)
            {
                m.Steps.Add(new MeasureStep("Seams, joints and reinforcement (" + Pct(rules.SeamAllowancePct) + ")", "+ " + LbExact(seamsLb)));
            }
            double weight = bareLb + seamsLb;
            if (rules.FittingMode == FittingCountRule.InStraightAllowance && rules.DuctFittingAllowancePct > 0)
            {
                // Taken on the weight with seams already in, so the two shares compound. For
                // example, 100 lb bare with 10% seams is 110 lb, and a 20% allowance adds 22 lb,
                // for 132 lb. Pipe's allowance is on the bare pipe only, before the water.
                double ductAllowance = weight * rules.DuctFittingAllowancePct / 100.0;
                m.Steps.Add(new MeasureStep("Fitting allowance (" + Pct(rules.DuctFittingAllowancePct) + ")", "+ " + LbExact(ductAllowance)));
                weight += ductAllowance;
            }
            m.WeightLb = weight;
            m.Rule = (table.Material.Length > 0 ? table.Material + ", " : string.Empty) + table.PressureClass + " table";
            m.Steps.Add(new MeasureStep("Weight", LbExact(weight)));
        }

        /// <summary>
        /// Sheet metal fitting sized from its surface: the outside area read off its faces (end openings left out),
        /// carried by the gauge of its largest opening.
        /// </summary>
        private static void DuctFitting(TakeoffItem i, WeightRules rules, ItemMeasure m)
        {
            if (i.FittingSurfaceSf != null && i.FittingSurfaceSf > 0)
            {
                m.AreaSf = i.FittingSurfaceSf.Value;
                m.Steps.Add(new MeasureStep("Outside surface, read from the fitting's geometry (end openings left out)", TakeoffText.Sf(m.AreaSf)));
            }
            m.GeometrySteps = m.Steps.Count;

            // A fabrication part's weight is used even when its surface could not be read.
            if (i.KnownWeightLb.HasValue)
            {
                m.WeightLb = i.KnownWeightLb.Value;
                m.Rule = "Weight from Revit (fabrication part)";
                m.Steps.Add(new MeasureStep("Weight Revit holds for this fabrication part", LbExact(m.WeightLb.Value)));
                return;
            }

            // Checked before the surface, so a fitting whose surface cannot be read still counts
            // as in the allowance rather than as no rule. Its weight is left to the straight
            // duct's allowance.
            if (rules.FittingMode == FittingCountRule.InStraightAllowance)
            {
                m.InAllowance = true;
                m.Rule = "In the fitting allowance on straight duct";
                m.Steps.Add(new MeasureStep("Counted; its weight is in the " + Pct(rules.DuctFittingAllowancePct) + " fitting allowance on the straight duct", "-"));
                return;
            }

            if (m.AreaSf <= 0)
            {
                m.NoRule = true;
                m.Rule = "Fitting surface not readable";
                m.Steps.Add(new MeasureStep("The fitting's surface could not be read from its geometry", "no rule"));
                return;
            }

            GaugeTable table = rules.Gauges;
            GaugeRow row = table?.For(LargestSide(i));
            if (row == null)
            {
                m.NoRule = true;
                m.Rule = "No duct gauge table";
                m.Steps.Add(new MeasureStep("No duct gauge rule applies", "no rule"));
                return;
            }

            double bareLb = m.AreaSf * row.LbPerSf;
            m.Steps.Add(new MeasureStep(
                "Gauge for its largest opening, " + In(LargestSide(i)) + " at " + table.PressureClass + ": " + row.Gauge + " ga",
                row.LbPerSf.ToString("0.000", CultureInfo.InvariantCulture) + " lb/sf"));
            m.Steps.Add(new MeasureStep("Bare sheet weight: area x lb/sf", LbExact(bareLb)));

            double seamsLb = bareLb * rules.SeamAllowancePct / 100.0;
            if (seamsLb > 0)
            {
                m.Steps.Add(new MeasureStep("Seams, joints and reinforcement (" + Pct(rules.SeamAllowancePct) + ")", "+ " + LbExact(seamsLb)));
            }
            // A fitting takes seams but no fitting allowance: that allowance is put only on
            // straight duct.
            m.WeightLb = bareLb + seamsLb;
            m.Rule = "Estimated from the fitting's surface, " + table.PressureClass + " table";
            m.Steps.Add(new MeasureStep("Weight", LbExact(m.WeightLb.Value)));
        }

        /// <summary>Pipe, straight: the length times the pipe type's empty-pipe row, and the water when it fills the bore.</summary>
        private static void Pipe(TakeoffItem i, WeightRules rules, ItemMeasure m)
        {
            m.Steps.Add(new MeasureStep("Length of straight pipe, read from the model", TakeoffText.PieceFeet(i.LengthFt)));
            m.GeometrySteps = m.Steps.Count;

            if (i.KnownWeightLb.HasValue)
            {
                m.WeightLb = i.KnownWeightLb.Value;
                m.Rule = "Weight from Revit (fabrication part)";
                m.Steps.Add(new MeasureStep("Weight Revit holds for this fabrication part", LbExact(m.WeightLb.Value)));
                return;
            }

            PipeTable table = rules.PipeTableFor(i.PipeType);
            PipeRow row = table?.For(i.DiameterIn);
            // The table is tested on its own because the row is null too when there is no table.
            // The rule text then says which of the two is missing.
            if (table == null || row == null)
            {
                m.NoRule = true;
                m.Rule = table == null ? "Pipe type \"" + i.PipeType + "\" has no weight table" : table.Name + " has no " + TakeoffText.Nominal(i.DiameterIn) + " row";
                m.Steps.Add(new MeasureStep(m.Rule, "no rule"));
                return;
            }

            double pipeLb = i.LengthFt * row.LbPerFt;
            m.Steps.Add(new MeasureStep(table.Name + ", " + TakeoffText.Nominal(i.DiameterIn) + ": empty pipe", row.LbPerFt.ToString("0.00", CultureInfo.InvariantCulture) + " lb/ft"));
            m.Steps.Add(new MeasureStep("Pipe weight: length x lb/ft", LbExact(pipeLb)));

            double weight = pipeLb;
            if (rules.FittingMode == FittingCountRule.InStraightAllowance && rules.PipeFittingAllowancePct > 0)
            {
                // On the bare pipe weight only, so the water added after it never takes the
                // allowance. For example, 20 ft x 3.65 lb/ft is 73 lb, and 10% adds 7.3 lb.
                double pipeAllowance = pipeLb * rules.PipeFittingAllowancePct / 100.0;
                m.Steps.Add(new MeasureStep("Fitting allowance (" + Pct(rules.PipeFittingAllowancePct) + ")", "+ " + LbExact(pipeAllowance)));
                weight += pipeAllowance;
            }
            if (rules.IncludeWater)
            {
                double water = i.LengthFt * row.WaterLbPerFt;
                m.Steps.Add(new MeasureStep("Water in full pipe: " + In(row.InsideDiameterIn) + " bore, " + row.WaterLbPerFt.ToString("0.00", CultureInfo.InvariantCulture) + " lb/ft", "+ " + LbExact(water)));
                weight += water;
            }
            m.WeightLb = weight;
            m.Rule = table.Name;
            m.Steps.Add(new MeasureStep("Weight", LbExact(weight)));
        }

        /// <summary>
        /// How many pipe diameters of straight pipe a pipe fitting is taken as: an elbow one and a half diameters for
        /// each radian it turns through (90 degrees when its angle is not known), a tee 3, a cross 4, anything else 1.
        /// </summary>
        public static double EquivalentDiameters(TakeoffItem i)
        {
            switch ((i.FittingKind ?? string.Empty).ToLowerInvariant())
            {
                // One and a half diameters per radian. 90 degrees gives 1.5 x pi / 2, about 2.36
                // diameters, and 45 degrees about 1.18. An angle of 0.5 degree or less is taken as
                // not known.
                case "elbow": return 1.5 * Math.PI * (i.AngleDeg > 0.5 ? i.AngleDeg : 90) / 180.0;
                case "tee": return 3;
                case "cross": return 4;
                default: return 1;
            }
        }

        /// <summary>
        /// Pipe fitting: the straight pipe of the same bore as the pipe that runs through it, for the diameters it is
        /// worth, with the water when it is included.
        /// </summary>
        private static void PipeFitting(TakeoffItem i, WeightRules rules, ItemMeasure m)
        {
            if (i.KnownWeightLb.HasValue)
            {
                m.WeightLb = i.KnownWeightLb.Value;
                m.Rule = "Weight from Revit (fabrication part)";
                m.Steps.Add(new MeasureStep("Weight Revit holds for this fabrication part", LbExact(m.WeightLb.Value)));
                return;
            }

            // Checked before the pipe table, so a fitting with no table or row is still in the
            // allowance, not a no-rule piece.
            if (rules.FittingMode == FittingCountRule.InStraightAllowance)
            {
                m.InAllowance = true;
                m.Rule = "In the fitting allowance on straight pipe";
                m.Steps.Add(new MeasureStep("Counted; its weight is in the " + Pct(rules.PipeFittingAllowancePct) + " fitting allowance on the straight pipe", "-"));
                return;
            }

            PipeTable table = rules.PipeTableFor(i.PipeType);
            PipeRow row = table?.For(i.DiameterIn);
            if (table == null || row == null)
            {
                m.NoRule = true;
                m.Rule = table == null ? "Pipe type \"" + i.PipeType + "\" has no weight table" : table.Name + " has no " + TakeoffText.Nominal(i.DiameterIn) + " row";
                m.Steps.Add(new MeasureStep(m.Rule, "no rule"));
                return;
            }

            double skin = EquivalentDiameters(i);
            // Diameters times the bore in inches, over 12 for feet. For example, 2.36 diameters of
            // a 4 in pipe is about 0.79 ft.
            double equivalentLengthFt = skin * i.DiameterIn / 12.0;
            m.Steps.Add(new MeasureStep(
                TakeoffText.Fitting(i) + ": taken as " + skin.ToString("0.##", CultureInfo.InvariantCulture) + " pipe diameters of straight pipe",
                Ft(Math.Round(equivalentLengthFt, 2))));

            double pipeLb = equivalentLengthFt * row.LbPerFt;
            m.Steps.Add(new MeasureStep(table.Name + ", " + TakeoffText.Nominal(i.DiameterIn) + ": " + row.LbPerFt.ToString("0.00", CultureInfo.InvariantCulture) + " lb/ft", LbExact(pipeLb)));

            double weight = pipeLb;
            if (rules.IncludeWater)
            {
                double water = equivalentLengthFt * row.WaterLbPerFt;
                m.Steps.Add(new MeasureStep("Water in the fitting", "+ " + LbExact(water)));
                weight += water;
            }
            m.WeightLb = weight;
            m.Rule = "Estimated as straight " + table.Name;
            m.Steps.Add(new MeasureStep("Weight", LbExact(weight)));
        }

        /// <summary>Insulation, on straight duct and pipe: its length and its area, never its weight.</summary>
        private static void Insulation(TakeoffItem i, ItemMeasure m)
        {
            // No type, no thickness or no length means no insulation line and no insulation
            // figures.
            if (i.InsulationType.Length == 0 || i.InsulationThicknessIn <= 0 || i.LengthFt <= 0) return;
            // Fittings and flex duct never get insulation figures here.
            if (i.Kind != TakeoffKind.Duct && i.Kind != TakeoffKind.Pipe) return;

            double t = i.InsulationThicknessIn;
            double surfaceSf;
            if (i.Kind == TakeoffKind.Pipe)
            {
                // The outside diameter when the model gives one, otherwise the size diameter. For
                // example, 2.375 in with 1 in insulation gives pi x 4.375 / 12, about 1.15 sf per
                // foot.
                double od = i.OutsideDiameterIn > 0 ? i.OutsideDiameterIn : i.DiameterIn;
                surfaceSf = Math.PI * (od + 2.0 * t) / 12.0 * i.LengthFt; // round every time
            }
            else if (i.IsLining)
            {
                // Lining sits inside, so each side shrinks by twice the thickness, held at zero.
                // For example, 24 x 12 in with 1 in lining is 22 x 10, a perimeter of 5.33 ft.
                // Outside insulation would make it 26 x 14, or 6.67 ft.
                surfaceSf = DuctPerimeterFt(i.Shape, Math.Max(0, i.WidthIn - 2.0 * t), Math.Max(0, i.HeightIn - 2.0 * t), Math.Max(0, i.DiameterIn - 2.0 * t)) * i.LengthFt;
            }
            else
            {
                surfaceSf = DuctPerimeterFt(i.Shape, i.WidthIn + 2.0 * t, i.HeightIn + 2.0 * t, i.DiameterIn + 2.0 * t) * i.LengthFt;
            }

            m.InsulatedFt = i.LengthFt;
            m.InsulationSf = surfaceSf;
            m.Steps.Add(new MeasureStep(
                (i.IsLining ? "Lining" : "Insulation") + " (" + InsulationLabel(i) + "): " + (i.IsLining ? "inside" : "outside") + " perimeter x length, not in the weight",
                TakeoffText.Sf(surfaceSf)));
        }

        public static string InsulationLabel(TakeoffItem i)
        {
            return i.InsulationType.Length == 0
                ? "No insulation"
                : i.InsulationType + ", " + i.InsulationThicknessIn.ToString("0.##", CultureInfo.InvariantCulture) + " in" + (i.IsLining ? " lining" : string.Empty);
        }

        public static string GroupValue(TakeoffItem i, TakeoffGroup g)
        {
            switch (g)
            {
                case TakeoffGroup.System: return TakeoffText.System(i);
                // These fallback labels are matched by their text. Order puts "Unassigned (no
                // system)" and anything starting "No " at the foot, and Summary counts the
                // unassigned by the same string, so a change of wording has to be made everywhere.
                case TakeoffGroup.SystemName: return i.SystemName.Length > 0 ? i.SystemName : "Unassigned (no system)";
                case TakeoffGroup.Size:
                    {
                        string s = TakeoffText.Size(i);
                        return s.Length > 0 ? s : "No size";
                    }
                case TakeoffGroup.Level: return i.Level.Length > 0 ? i.Level : "No level";
                case TakeoffGroup.Type:
                    return (i.Kind == TakeoffKind.Pipe || i.Kind == TakeoffKind.PipeFitting) && i.PipeType.Length > 0
                        ? i.PipeType
                        : (i.TypeName.Length > 0 ? i.TypeName : "No type");
                case TakeoffGroup.Insulation: return InsulationLabel(i);
                case TakeoffGroup.Kind: return TakeoffText.KindName(i.Kind);
                default: return string.Empty;
            }
        }

        public static string GroupName(TakeoffGroup g)
        {
            switch (g)
            {
                case TakeoffGroup.System: return "System (SA, RA, CHWS...)";
                case TakeoffGroup.SystemName: return "System name (SA-1...)";
                case TakeoffGroup.Size: return "Size";
                case TakeoffGroup.Level: return "Level";
                case TakeoffGroup.Type: return "Duct or pipe type";
                case TakeoffGroup.Insulation: return "Insulation";
                case TakeoffGroup.Kind: return "Duct, pipe or fitting";
                default: return "(none)";
            }
        }

        /// <summary>The size a piece is ordered by: the area of the circle for round duct, width x height for other duct shapes, the diameter for a piece with no duct shape.</summary>
        private static double SizeOrder(TakeoffItem i)
        {
            // Round duct goes by its area so that it orders against width x height. For example, a
            // 12 in round gives 113.1 and a 12 x 10 gives 120. Pieces whose Shape is the enum's
            // default are ordered by diameter alone.
            return i.Shape == DuctShape.Round
                ? Math.PI * i.DiameterIn * i.DiameterIn / 4
                : (i.Shape != default(DuctShape) ? i.WidthIn * i.HeightIn : i.DiameterIn);
        }

        // One ordering per field: sizes largest first; levels in the order they were picked; kinds in their own order;
        // anything else with the duct side before the pipe side, by name, and the unassigned and the untagged ones at
        // the foot.
        private static IEnumerable<IGrouping<string, TakeoffItem>> Order(IEnumerable<IGrouping<string, TakeoffItem>> groups, TakeoffGroup g, IList<string> levels)
        {
            switch (g)
            {
                case TakeoffGroup.Size:
                    return groups.OrderByDescending(x => x.Max(SizeOrder)).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
                case TakeoffGroup.Level:
                    // A level reads in the order it was picked, not alphabetical. Anything that is not one of the
                    // picked levels goes after them, by name.
                    return groups.OrderBy(x =>
                    {
                        int p = levels.IndexOf(x.Key);
                        // Pieces off the picked levels get int.MaxValue so they follow every
                        // picked one, and the ThenBy puts them in name order.
                        return p >= 0 ? p : int.MaxValue;
                    }).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
                case TakeoffGroup.Kind:
                    // Every piece in a group has the same kind label, so the first piece's kind
                    // stands for the group, ordered by the enum's values.
                    return groups.OrderBy(x => (int)x.First().Kind); // duct, duct fitting, pipe, pipe fitting
                default:
                    return groups.OrderBy(x => x.Key == "Unassigned (no system)" || x.Key.StartsWith("No ", StringComparison.Ordinal) ? 1 : 0)
                        .ThenBy(x => x.First().IsDuctSide ? 0 : 1)
                        .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The rows of the takeoff table, grouped in the order of the groupings list (up to three levels), each group
        /// row followed by its subgroups, with a duct total and a pipe total at the foot.
        /// </summary>
        public static List<TakeoffRow> Table(TakeoffInput input, IList<TakeoffGroup> groupings, WeightRules rules)
        {
            // None is dropped, repeats are dropped and only the first three are kept. With none
            // left there are no group rows, only the totals.
            List<TakeoffGroup> keys = groupings.Where(g => g != TakeoffGroup.None).Distinct().Take(3).ToList();
            // Only the measured pieces go in the takeoff.
            List<TakeoffItem> measured = input.Items.Where(i => i.Measured).ToList();
            // Measured once per piece rather than once on every grouping level.
            Dictionary<TakeoffItem, ItemMeasure> measures = measured.ToDictionary(i => i, i => TakeoffEngine.Measure(i, rules));
            List<TakeoffRow> rows = new List<TakeoffRow>();

            void Level(List<TakeoffItem> group, int depth, List<string> path)
            {
                if (depth >= keys.Count) return;
                // Grouped by exact text, so labels that differ only in case stay apart, though
                // they are then ordered ignoring case.
                foreach (IGrouping<string, TakeoffItem> sub in Order(group.GroupBy(i => TakeoffEngine.GroupValue(i, keys[depth]), StringComparer.Ordinal), keys[depth], input.Levels))
                {
                    List<string> subPath = new List<string>(path) { sub.Key };
                    List<TakeoffItem> list = sub.ToList();
                    TakeoffRow row = TakeoffEngine.Sum(list, measures);
                    row.Depth = depth;
                    row.Label = sub.Key;
                    row.Path = subPath;
                    rows.Add(row);
                    Level(list, depth + 1, subPath);
                }
            }

            Level(measured, 0, new List<string>());

            // The duct total first, then the pipe one, rather than one total that mixes duct with pipe.
            foreach ((string name, bool duct) in new[] { ("Duct total", true), ("Pipe total", false) })
            {
                // A side with no measured pieces gives no total row.
                List<TakeoffItem> list = measured.Where(i => i.IsDuctSide == duct).ToList();
                if (list.Count == 0) continue;
                TakeoffRow total = Sum(list, measures);
                total.Label = name;
                total.Path = new List<string>() { name };
                total.IsTotal = true;
                rows.Add(total);
            }
            return rows;
        }

        /// <summary>The figures of a list of pieces, added up into one row.</summary>
        private static TakeoffRow Sum(List<TakeoffItem> items, Dictionary<TakeoffItem, ItemMeasure> measures)
        {
            TakeoffRow row = new TakeoffRow { Items = items, Pieces = items.Count };
            foreach (TakeoffItem i in items)
            {
                ItemMeasure m = measures[i];
                // Only runs carry a length; fittings add pieces, area and weight but no length.
                if (i.Kind == TakeoffKind.Duct || i.Kind == TakeoffKind.Pipe || i.Kind == TakeoffKind.FlexDuct) row.LengthFt += i.LengthFt;
                row.AreaSf += m.AreaSf;
                row.InsulatedFt += m.InsulatedFt;
                row.InsulationSf += m.InsulationSf;
                // Only pieces with a weight add to WeightLb and Weighed. No-rule and in-allowance
                // pieces have their own counts, and weights-off pieces are in neither.
                if (m.WeightLb.HasValue) { row.WeightLb += m.WeightLb.Value; row.Weighed++; }
                if (m.NoRule) row.NoRule++;
                if (m.InAllowance) row.InAllowance++;
            }
            return row;
        }

        /// <summary>The name a piece is counted under: a fitting by what it is, anything else by its type.</summary>
        public static string CountLabel(TakeoffItem i)
        {
            return i.Kind == TakeoffKind.DuctFitting || i.Kind == TakeoffKind.PipeFitting ? TakeoffText.Fitting(i) : (i.TypeName.Length > 0 ? i.TypeName : "No type");
        }

        /// <summary>
        /// The kinds Component counts runs on. The measured kinds (duct, pipe, flex duct) are tabled by the takeoff,
        /// so they are not repeated here.
        /// </summary>
        public static readonly IReadOnlyList<TakeoffKind> CountKinds = new[]
        {
            TakeoffKind.DuctFitting, TakeoffKind.DuctAccessory, TakeoffKind.AirTerminal,
            TakeoffKind.PipeFitting, TakeoffKind.PipeAccessory,
            TakeoffKind.Equipment, TakeoffKind.PlumbingFixture
        };

        /// <summary>Pieces counted by type, on columns of levels or sheets (Component counts).</summary>
        public static CountTable Counts(TakeoffInput input, ICollection<TakeoffKind> kinds, CountBy by, bool bySize)
        {
            CountTable table = new CountTable();
            List<TakeoffItem> items = input.Items.Where(i => kinds.Contains(i.Kind)).ToList();

            if (by == CountBy.Level)
            {
                table.Columns.AddRange(input.Levels.Where(l => items.Any(i => i.Level == l)));
                // Pieces on a level that is not one of the picked ones are collected under one more column.
                if (items.Any(i => !input.Levels.Contains(i.Level))) table.Columns.Add("No level");
            }
            else if (by == CountBy.Sheet)
            {
                // Columns keep the order of input.Sheets and include only sheets that hold one of
                // the pieces. A piece on several sheets is counted under each, so a row's columns
                // can add up to more than its Total.
                table.Columns.AddRange(input.Sheets.Select(s => s.Item1).Where(n => items.Any(i => i.Sheets.Contains(n))));
            }

            int[] counts(List<TakeoffItem> list) => table.Columns.Select(c => by == CountBy.Level
                ? list.Count(i => (input.Levels.Contains(i.Level) ? i.Level : "No level") == c)
                : list.Count(i => i.Sheets.Contains(c))).ToArray();

            CountRow row(List<TakeoffItem> list, int depth, string label, List<string> path) =>
                new CountRow
                {
                    Depth = depth,
                    Label = label,
                    Path = path,
                    Items = list,
                    Total = list.Count,
                    Counts = counts(list),
                    KnownWeightLb = list.Where(i => i.KnownWeightLb != null).Sum(i => i.KnownWeightLb.Value),
                    NoWeight = list.Count(i => i.KnownWeightLb == null),
                };

            foreach (TakeoffKind kind in CountKinds.Where(k => items.Any(i => i.Kind == k)))
            {
                List<TakeoffItem> ofKind = items.Where(i => i.Kind == kind).ToList();
                string kindLabel = TakeoffText.KindName(kind);
                table.Rows.Add(row(ofKind, 0, kindLabel, new List<string>() { kindLabel }));

                // The most numerous label comes first, and ties go by name.
                foreach (IGrouping<string, TakeoffItem> t in ofKind.GroupBy(CountLabel, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    table.Rows.Add(row(t.ToList(), 1, t.Key, new List<string>() { kindLabel, t.Key }));
                    if (bySize)
                    {
                        foreach (IGrouping<string, TakeoffItem> s in t.GroupBy(i => GroupValue(i, TakeoffGroup.Size), StringComparer.Ordinal).OrderByDescending(x => x.Max(SizeOrder)))
                        {
                            table.Rows.Add(row(s.ToList(), 2, s.Key, new List<string>() { kindLabel, t.Key, s.Key }));
                        }
                    }
                }
            }

            // A total under the foot of the table, matching the one the takeoff puts there, so the counts read the
            // same way.
            if (items.Count > 0)
            {
                CountRow total = row(items, 0, "Total", new List<string>() { "Total" });
                total.IsTotal = true;
                table.Rows.Add(total);
            }
            return table;
        }

        /// <summary>The one-line description of the job.</summary>
        public static string Summary(TakeoffInput input, WeightRules rules, ICollection<TakeoffKind> counted = null)
        {
            List<TakeoffItem> list = input.Items.Where(i => i.Measured).ToList();
            List<string> result = new List<string>
            {
                input.ScopeText + ": " + list.Count.ToString("#,0", CultureInfo.InvariantCulture) + " duct and pipe elements and "
                + (input.Items.Count - list.Count).ToString("#,0", CultureInfo.InvariantCulture) + " other components read.",
            };
            // Pieces of a kind that is not ticked drop out of Component counts, so say so rather than leaving them
            // looking as though there are none in the job.
            if (counted != null)
            {
                // The CountKinds not in counted, each with the number of its pieces in the job;
                // kinds with no pieces are left out.
                List<(TakeoffKind kind, int n)> left = CountKinds.Where(k => !counted.Contains(k))
                    .Select(k => (kind: k, n: input.Items.Count(i => i.Kind == k))).Where(p => p.n > 0).ToList();
                if (left.Count > 0)
                {
                    int total = left.Sum(p => p.n);
                    result.Add(string.Join(", ", left.Select(p => p.n.ToString("#,0", CultureInfo.InvariantCulture) + " " + TakeoffText.KindName(p.kind).ToLowerInvariant()))
                        + (total == 1 ? " is" : " are") + " not in Component counts (not ticked under What to count).");
                }
            }
            // The same label that GroupValue and Order use for pieces with no system.
            int unassigned = list.Count(i => TakeoffText.System(i) == "Unassigned (no system)");
            if (unassigned > 0)
            {
                result.Add(unassigned + " are on no system and are listed as Unassigned (no system).");
            }
            if (rules.Confirmed)
            {
                // Each piece is measured again here. This runs only when the rules are confirmed,
                // because with weights off Measure clears NoRule and the count would always be
                // nought.
                int noRule = list.Count(i => TakeoffEngine.Measure(i, rules).NoRule);
                if (noRule > 0) result.Add(noRule + " have no weight rule (shown as \"no rule\", not counted in the weight).");
            }
            if (input.TemporaryHideIsolateViews.Count > 0)
            {
                result.Add("Temporary Hide/Isolate was on in " + string.Join(", ", input.TemporaryHideIsolateViews) + ": those sheets were counted as the views showed then. Reset it and run again.");
            }
            return string.Join(" ", result);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// The specifications of the temporary MEP test models the checks are proved
    /// against.
    ///
    /// <para>Every plan here is pure: no Revit type appears in it, it is only a
    /// description the developer command turns into elements and a proof checks the
    /// command's answers against.</para>
    /// </summary>
    public static class MepCheckPlans
    {
        /// <summary>The prefix the test models' element names start with.</summary>
        public const string Prefix = "RT ";

        /// <summary>
        /// How likely a family and type name is to be a supply terminal: 0 when it
        /// says supply, 1 when it says diffuser, 2 when it says neither, and 3 when
        /// it says exhaust, return, relief or transfer.
        /// </summary>
        public static int SupplyTerminalRank(string familyAndType)
        {
            // Null counts as empty and ranks 2. Lower-casing makes the matching case-insensitive.
            var name = (familyAndType ?? string.Empty).ToLowerInvariant();

            bool Has(string word) => name.IndexOf(word, StringComparison.Ordinal) >= 0;

            // These words are checked first, so "Supply Return Grille" ranks 3, not 0. The matches
            // are substrings, so any word containing one counts.
            if (Has("exhaust") || Has("return") || Has("relief") || Has("transfer")) {
                return 3;
            }

            if (Has("supply")) {
                return 0;
            }

            // Checked after supply, so "Supply Diffuser" ranks 0.
            if (Has("diffuser")) {
                return 1;
            }

            return 2;
        }

        /// <summary>The duct velocity test model.</summary>
        public static DuctVelocityPlan DuctVelocity()
        {
            var plan = new DuctVelocityPlan { View = "RT DV1 Level 1" };

            // Terminal marks: S for supply, R for the one return terminal, Z for the zero-flow
            // terminal.
            plan.Terminals.Add(new PlannedTerminal {
                    Mark = "DV-S1", System = "Supply", Cfm = 400, At = new P3(0, 0, 9)
            });
            plan.Terminals.Add(new PlannedTerminal {
                    Mark = "DV-S2", System = "Supply", Cfm = 1200, At = new P3(10, 0, 9)
            });
            plan.Terminals.Add(new PlannedTerminal {
                    Mark = "DV-R1", System = "Return", Cfm = 800, At = new P3(20, 0, 9)
            });
            plan.Terminals.Add(new PlannedTerminal {
                    Mark = "DV-Z1", System = "Supply", Cfm = 0, At = new P3(30, 0, 9)
            });

            // Away from the terminals, and one foot above them.
            plan.LoneDuct = ("DV-N1", new P3(0, 15, 10), new P3(20, 15, 10));

            return plan;
        }

        /// <summary>The outside air test model.</summary>
        public static OutsideAirPlan OutsideAir()
        {
            var plan = new OutsideAirPlan();
            plan.Levels.Add(("Level 1", 0));
            plan.Levels.Add(("Level 2", 12));

            var office = new[] { "OFFICE", "OFFICE", "CONFERENCE", "CORRIDOR", "BREAK ROOM", "STORAGE" };

            for (var i = 0; i < office.Length; i++) {
                // Three columns by two rows. For example, i = 4 gives column 1, row 1, so the cell
                // is (20,15)-(40,30).
                var column = i % 3;
                var row = i / 3;

                plan.Rooms.Add(new PlannedRoom {
                        Number = "OA-" + (101 + i), Name = office[i], Level = "Level 1",
                        Cell = new Rect2(column * 20, row * 15, (column + 1) * 20, (row + 1) * 15)
                });
            }

            plan.Rooms.Add(new PlannedRoom {
                    Number = "OA-201", Name = "OFFICE", Level = "Level 2", Cell = new Rect2(0, 0, 20, 15)
            });

            // Not placed: no level and no cell.
            plan.Rooms.Add(new PlannedRoom { Number = "OA-901", Name = "OFFICE" });

            // Every room boundary of both levels.
            for (var x = 0; x <= 3; x++) {
                // Four vertical lines at x = 0, 20, 40, 60 and three horizontal ones at y = 0, 15,
                // 30 enclose all six Level 1 cells.
                plan.Separations.Add(("Level 1", new P3(x * 20.0, 0, 0), new P3(x * 20.0, 30, 0)));
            }

            for (var y = 0; y <= 2; y++) {
                plan.Separations.Add(("Level 1", new P3(0, y * 15.0, 0), new P3(60, y * 15.0, 0)));
            }

            // Four walls closing the OA-201 cell, (0,0)-(20,15).
            plan.Separations.Add(("Level 2", new P3(0, 0, 0), new P3(20, 0, 0)));
            plan.Separations.Add(("Level 2", new P3(20, 0, 0), new P3(20, 15, 0)));
            plan.Separations.Add(("Level 2", new P3(20, 15, 0), new P3(0, 15, 0)));
            plan.Separations.Add(("Level 2", new P3(0, 15, 0), new P3(0, 0, 0)));

            plan.Views.Add(("RT OA1 Level 1", "Level 1"));
            plan.Views.Add(("RT OA1 Level 2", "Level 2"));

            return plan;
        }

        /// <summary>The fixture units test model.</summary>
        public static FixtureUnitsPlan FixtureUnits()
        {
            var plan = new FixtureUnitsPlan();
            plan.Levels.Add(("Level 1", 0));
            plan.Levels.Add(("Level 2", 12));

            plan.Types.Add("RT Water Closet");
            plan.Types.Add("RT Lavatory");
            plan.Types.Add("RT Kitchen Sink");

            // AddFixture is declared below. Marks must stay unique because the proof finds
            // fixtures by them.
            AddFixture("FU-101", 0, "Level 1", 0, 0, "L1");
            AddFixture("FU-102", 0, "Level 1", 6, 0, "L1");
            AddFixture("FU-103", 1, "Level 1", 12, 0, "L1");
            AddFixture("FU-104", 1, "Level 1", 18, 0, "L1");
            AddFixture("FU-105", 2, "Level 1", 24, 0, "L1");
            AddFixture("FU-201", 0, "Level 2", 0, 0, "L2");
            AddFixture("FU-202", 1, "Level 2", 6, 0, "L2");

            // Connected to no system.
            AddFixture("FU-203", 1, "Level 2", 12, 0, string.Empty);

            plan.SystemNames.Add(("L1", "RT FU1 Sanitary 1", "RT FU1 Cold Water 1"));
            plan.SystemNames.Add(("L2", "RT FU1 Sanitary 2", "RT FU1 Cold Water 2"));
            plan.Views.Add(("RT FU1 Level 1", "Level 1"));
            plan.Views.Add(("RT FU1 Level 2", "Level 2"));

            return plan;

            // Z is 12 only for exactly "Level 2" and 0 for any other name, matching the two level
            // elevations.
            void AddFixture(string mark, int type, string level, double x, double y, string systems)
            {
                plan.Fixtures.Add(new PlannedFixture {
                        Mark = mark, TypeIndex = type, Level = level,
                        At = new P3(x, y, level == "Level 2" ? 12 : 0), Systems = systems
                });
            }
        }

        /// <summary>
        /// Throws on a null plan. Group "L1" yields the five Level 1 fixtures, and an empty group
        /// yields FU-203, the fixture connected to no system.
        /// </summary>
        public static IEnumerable<PlannedFixture> InGroup(FixtureUnitsPlan plan, string group)
        {
            return (plan ?? throw new ArgumentNullException(nameof(plan))).Fixtures.Where(f => string.Equals(f.Systems, group, StringComparison.Ordinal));
        }
    }
}

using System.Collections.Generic;

namespace RevitTools.Core.Fixtures
{
   /// <summary>What the totals are grouped by.</summary>
   public enum FixtureGroup { Level, SanitarySystem, ColdSystem }

   /// <summary>A column of the fixture values table, for the problem it holds.</summary>
   public enum FixtureColumn { Name, Dfu, Wsfu, Valve }

   /// <summary>One plumbing fixture as read from the model.</summary>
   public sealed class FixtureItem
   {
      public long Id { get; set; }
      public string Name { get; set; } = string.Empty;
      public string Level { get; set; } = string.Empty;
      public string SanitarySystem { get; set; } = string.Empty;
      public string ColdWaterSystem { get; set; } = string.Empty;
   }

   /// <summary>The fixtures a count works from, and the words for where they were read.</summary>
   public sealed class FixtureInput
   {
      public List<FixtureItem> Items { get; } = new List<FixtureItem>();
      public string ScopeText { get; set; } = string.Empty;
      public bool NothingSelected { get; set; }
   }

   /// <summary>One fixture value matched, or one name left out, with how many fixtures it counted.</summary>
   public sealed class FixtureKindRow
   {
      public string Name { get; set; } = string.Empty;
      public double? Dfu { get; set; }
      public double? Wsfu { get; set; }
      /// <summary>Why the name was left out; empty when it was counted.</summary>
      public string Note { get; set; } = string.Empty;
      public int Count { get; set; }
   }

   /// <summary>The totals of one group.</summary>
   public sealed class FixtureTotalRow
   {
      public string Group { get; set; } = string.Empty;
      public List<long> Ids { get; } = new List<long>();
      public int Count { get; set; }
      public int LeftOut { get; set; }
      public double Dfu { get; set; }
      public double Wsfu { get; set; }
      /// <summary>Null past the last point of the demand curve.</summary>
      public double? Gpm { get; set; }
      public bool UsedValve { get; set; }
   }
}

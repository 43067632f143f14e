/*
 * Holds one row of the demand curve as the text typed for WSFU, tank GPM and valve GPM, and parses
 * each to a number on every read. It also collects the row's problems, and the row is OK only
 * while none are recorded.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using RevitTools.Core.Json;
using RevitTools.Core.Marks;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Core.Fixtures
{
   /// <summary>One row of the demand curve table.</summary>
   public sealed class CurveRow
   {
      public string WsfuText { get; set; } = string.Empty;
      public string TankText { get; set; } = string.Empty;
      public string ValveText { get; set; } = string.Empty;
      public double? Wsfu { get { return RateTable.ParseNumber(WsfuText, out _); } }
      public double? Tank { get { return RateTable.ParseNumber(TankText, out _); } }
      public double? Valve { get { return RateTable.ParseNumber(ValveText, out _); } }
      public List<string> Problems { get; } = new List<string>();
      public bool IsOk { get { return Problems.Count == 0; } }
   }
}

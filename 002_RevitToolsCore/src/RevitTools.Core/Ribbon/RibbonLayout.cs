using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;

namespace RevitTools.Core.Ribbon
{
	/// <summary>One ribbon tool: its key, the panel it sits on and its button label.</summary>
	public sealed class RibbonToolEntry
	{
		public RibbonToolEntry(string key, string panel, string label)
		{
			// Null parts are refused here, so the panel and key comparisons below never meet a
			// null.
			Key = key ?? throw new ArgumentNullException(nameof(key));
			Panel = panel ?? throw new ArgumentNullException(nameof(panel));
			Label = label ?? throw new ArgumentNullException(nameof(label));
		}

		public string Key { get; }
		public string Panel { get; }
		public string Label { get; }

		/// <summary>
		/// A button label may run over two lines ("Key Legend\nBatch"); this joins the lines and
		/// collapses the spaces to one, so a list reads like the button does.
		/// </summary>
		public static string OneLine(string ribbonText)
			=> string.Join(" ", (ribbonText ?? string.Empty).Split(new[] { '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// Which ribbon buttons stay visible: settings.json key "ribbon", hiddenTools = tool keys the user hides
	/// from the ribbon. A setting can only remove a button, never add one.
	/// The file carries the keys flat: {"ribbon": {"hiddenTools": ["PurgeUnused", "CleanWeb"]}}.
	/// </summary>
	public static class RibbonChoice
	{
		/// <summary>
		/// Load and Save both use this section name; if it changes, choices saved under the old
		/// name are no longer read.
		/// </summary>
		public const string Section = "ribbon";

		/// <summary>The panels in first-seen order, whatever the tools ask for.</summary>
		public static IReadOnlyList<string> Panels(IEnumerable<RibbonToolEntry> tools)
			=> tools.Select(t => t.Panel).Distinct(StringComparer.Ordinal).ToList();

		/// <summary>
		/// True when this panel has at least one visible button under the choice, so an empty panel
		/// can be skipped instead of created.
		/// </summary>
		public static bool PanelShown(IEnumerable<RibbonToolEntry> tools, string panel, ICollection<string> hidden)
			=> tools.Any(t => string.Equals(t.Panel, panel, StringComparison.Ordinal) && !hidden.Contains(t.Key));

		/// <summary>
		/// The JSON object for the choice: the hidden tool keys, in tool order.
		/// </summary>
		public static JsonObject ToJson(IEnumerable<RibbonToolEntry> tools, ICollection<string> hidden)
		{
			// Only keys that name a tool are written, in tool order rather than in the order of
			// the hidden set, so a stale key drops out on the next save.
			var o = new JsonObject
			{
				{ "hiddenTools", tools.Where(t => hidden.Contains(t.Key)).Select(t => (object)t.Key).ToList() }
			};
			return o;
		}

		/// <summary>
		/// Hidden tool keys from the parsed object, dropping keys with no tool behind them (a stale setting must
		/// not error).
		/// </summary>
		public static HashSet<string> FromJson(JsonObject o, IEnumerable<RibbonToolEntry> tools)
		{
			// Matching is ordinal and case-sensitive: "cleanweb" does not hide "CleanWeb".
			var known = new HashSet<string>(tools.Select(t => t.Key), StringComparer.Ordinal);
			var hidden = new HashSet<string>(StringComparer.Ordinal);
			// A null object, a missing "hiddenTools" or a value that is not a list gives an empty
			// set. Entries that are not strings are skipped.
			if (o?.Get("hiddenTools") is List<object> list)
				foreach (var key in list.OfType<string>())
					if (known.Contains(key)) hidden.Add(key);
			return hidden;
		}

		/// <summary>
		/// Never throws. A setting that cannot be read is logged and means nothing hidden (show everything).
		/// </summary>
		public static HashSet<string> Load(IEnumerable<RibbonToolEntry> tools, SettingsFile file = null)
		{
			// A null section is handled by FromJson. Any exception from reading becomes an empty
			// set, which shows every button.
			try { return FromJson((file ?? SettingsFile.Default).ReadSection(Section), tools); }
			catch (Exception e) { Log.Error("Ribbon buttons setting not read", e); return new HashSet<string>(StringComparer.Ordinal); }
		}

		/// <summary>Writes the key, keeping the rest of the file. Never throws; returns false when the file is out of reach.</summary>
		public static bool Save(IEnumerable<RibbonToolEntry> tools, ICollection<string> hidden, SettingsFile file = null)
		{
			// On failure the hidden set passed in is left as it is. Only the return value and the
			// log tell the caller the write did not happen.
			try
			{
				(file ?? SettingsFile.Default).WriteSection(Section, ToJson(tools, hidden));
				return true;
			}
			catch (Exception e) { Log.Error("Ribbon buttons setting not saved", e); return false; }
		}
	}
}

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Popups;
using RevitTools.Ui.Windows;
using IconTone = RevitTools.Ui.Windows.IconTone;

namespace RevitTools.Revit;

/// <summary>Keeps the Setwise dialogs and ribbon pictures in the colours Revit is using,
/// following its Dark and Light settings.</summary>
public static class HostTheme
{
	/// <summary>
	/// Every push button passed to SetIcons, kept so a theme change can repaint it. Entries are
	/// never removed, not even by Detach.
	/// </summary>
	private static readonly List<(PushButton Button, IconKind Kind)> Buttons = [];

	public static bool IsDark
	{
		get
		{
			try
			{
				// Reading the theme can throw; the light theme is assumed then.
				return UIThemeManager.CurrentTheme == UITheme.Dark;
			}
			catch (Exception error)
			{
				Log.Error("Reading the Revit theme", error);
				return false;
			}
		}
	}

	/// <summary>The tone to colour the ribbon button pictures in, following the current Revit theme.</summary>
	public static IconTone RibbonTone => IsDark ? IconTone.OnDark : IconTone.OnLight;

	public static void Attach(UIControlledApplication application)
	{
		// Set once here so dialogs shown before any theme change already match Revit.
		Theme.SetMode(IsDark ? ThemeMode.Dark : ThemeMode.Light);
		application.ThemeChanged += OnThemeChanged;
	}

	public static void Detach(UIControlledApplication application) => application.ThemeChanged -= OnThemeChanged;

	/// <summary>Applies the pictures to a ribbon button now, and again whenever Revit
	/// switches between its light and dark themes.</summary>
	public static void SetIcons(RibbonItem item, IconKind icon)
	{
		// Only push buttons get pictures; other ribbon items are left as they are.
		if (item is not PushButton button)
			return;
		Buttons.Add((button, icon));
		SetIcons(button, icon, RibbonTone);
	}

	private static void SetIcons(PushButton button, IconKind icon, IconTone tone)
	{
		// 32 pixels for the large picture, 16 for the small one.
		button.LargeImage = Icons.Bitmap(icon, 32, tone);
		button.Image = Icons.Bitmap(icon, 16, tone);
	}

	private static void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
	{
		try
		{
			Theme.SetMode(IsDark ? ThemeMode.Dark : ThemeMode.Light);
			// The tone is read once, so every button gets the same one.
			IconTone tone = RibbonTone;
			foreach ((PushButton button, IconKind icon) in Buttons)
				SetIcons(button, icon, tone);
		}
		catch (Exception error)
		{
			Log.Error("Theme change", error);
		}
	}    
}

/// <summary>A task dialog styled to match Revit. The Revit API has no way to pick
/// the task dialog's colours, so this shows a matching window instead, with the
/// same controls a caller already uses (MainInstruction, MainContent,
/// ExpandedContent, CommonButtons, DefaultButton, AddCommandLink).</summary>
public sealed class ThemedTaskDialog
{
	private readonly string _title;
	private readonly List<DialogChoice> _links = [];

	public string MainInstruction { get; set; } = string.Empty;
	public string MainContent { get; set; } = string.Empty;
	public string ExpandedContent { get; set; } = string.Empty;

	public PopupKind Kind { get; set; }
	public TaskDialogCommonButtons CommonButtons { get; set; }
	public TaskDialogResult DefaultButton { get; set; }

	/// <summary>The command link shown as the recommended choice.</summary>
	public TaskDialogResult RecommendedLink { get; set; }

	/// <summary>
	/// A null title becomes Setwise.
	/// </summary>
	public ThemedTaskDialog(string title) => _title = title ?? "Setwise";

	/// <summary>Adds a command link, matching TaskDialog.AddCommandLink.</summary>
	public void AddCommandLink(TaskDialogCommandLinkId id, string text, string? description = null) =>
		_links.Add(new DialogChoice(id.ToString(), text, description));

	/// <summary>Shows the dialog owned by Revit and returns what was chosen, as a
	/// standard TaskDialogResult so callers can compare the result as usual.
	/// A dialog without buttons or links gets an OK button.</summary>
	public TaskDialogResult Show()
	{
		var spec = new DialogSpec
		{
			Title = _title,
			Heading = MainInstruction ?? string.Empty,
			Text = MainContent ?? string.Empty,
			Details = ExpandedContent ?? string.Empty,
			Kind = Kind,
		};
		spec.Links.AddRange(_links);
		if ((CommonButtons & TaskDialogCommonButtons.Ok) == TaskDialogCommonButtons.Ok)
			spec.Add("OK", "OK", global::RevitTools.Core.Popups.PopupButtonRole.Normal);
		// When command links are present, Cancel is labelled Close but still answers Cancel.
		if ((CommonButtons & TaskDialogCommonButtons.Cancel) == TaskDialogCommonButtons.Cancel)
			spec.Add("Cancel", _links.Count > 0 ? "Close" : "Cancel", global::RevitTools.Core.Popups.PopupButtonRole.Normal);
		if ((CommonButtons & TaskDialogCommonButtons.Close) == TaskDialogCommonButtons.Close)
			spec.Add("Close", "Close", global::RevitTools.Core.Popups.PopupButtonRole.Normal);
		// With no buttons and no links there would be nothing to press, so an OK button is added
		// and the window can always be dismissed.
		if (spec.Buttons.Count == 0 && spec.Links.Count == 0)
			spec.Add("OK", "OK", global::RevitTools.Core.Popups.PopupButtonRole.Normal);
		// These ids match ResultFor: OK for Ok, otherwise the enum name, as in Cancel or Close.
		spec.DefaultId = DefaultButton == TaskDialogResult.None ? string.Empty : ResultId(DefaultButton);
		// Link ids come from TaskDialogCommandLinkId names such as CommandLink1. TaskDialogResult
		// has the same names, so ResultFor parses them back.
		spec.RecommendedLinkId = RecommendedLink == TaskDialogResult.None ? string.Empty : RecommendedLink.ToString();
		return ResultFor(MessageWindow.Show(null, RevitWindow(), spec));
	}

	/// <summary>A Revit-themed notice with a heading, text, optional details and OK.</summary>
	public static void Tell(string heading, string text, PopupKind kind = PopupKind.Info, string? details = null, string? title = null) =>
		new ThemedTaskDialog(title ?? "Setwise")
		{
			MainInstruction = heading,
			MainContent = text ?? string.Empty,
			ExpandedContent = details ?? string.Empty,
			Kind = kind,
		}.Show();

	/// <summary>Tells the user that a tool for this model is already open, and what to do.</summary>
	public static void AlreadyOpen(string tool, string model, string todo) => Tell(
		tool + " is already open",
		tool + " is open for \"" + model + "\". " + todo);

	private static string ResultId(TaskDialogResult result) => result == TaskDialogResult.Ok ? "OK" : result.ToString();

	/// <summary>
	/// Any id that names no TaskDialogResult comes back as Cancel. Enum.TryParse also accepts
	/// digits, so a numeric id maps to that value.
	/// </summary>
	private static TaskDialogResult ResultFor(string id) =>
		id == "OK" ? TaskDialogResult.Ok :
		Enum.TryParse(id, out TaskDialogResult parsed) ? parsed :
		TaskDialogResult.Cancel;

	private static IntPtr RevitWindow()
	{
		try
		{
			// Zero when the process has no main window; an InvalidOperationException gives zero
			// too.
			return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
		}
		catch (InvalidOperationException)
		{
			return IntPtr.Zero;
		}
	}
}

/*
 * Adds a custom tab to the AutoCAD ribbon and keeps it present, filtered and themed. Start
 * subscribes to palette-set creation, system-variable changes and the palette set's
 * WorkspaceLoaded event. Every trigger funnels through Schedule, which queues OnIdle on
 * Application.Idle at most once, and OnIdle calls Ensure, which builds the tab only when the
 * ribbon exists and lacks it. Ensure fills the static Panels, ToolButtons and Buttons registries,
 * which ApplyHiddenTools and ApplyColorTheme later walk to toggle visibility and re-render icons.
 * Each button click goes through one shared CommandHandler, which sends a macro to the active
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using ZalveRix.AutoCad.Commands;
using ZalveRix.AutoCad.Logic;
using RevitTools.Core.Ribbon;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RibbonPaletteSet = Autodesk.AutoCAD.Ribbon.RibbonPaletteSet;
using RibbonServices = Autodesk.AutoCAD.Ribbon.RibbonServices;

namespace ZalveRix.AutoCad.Ribbon
{
    /// <summary>
    /// ZalveRix gets its own ribbon tab, with one panel per command group and the licence
    /// panel last.
    ///
    /// The tab is built lazily, on the first idle pass after the ribbon exists, and re-checks its
    /// state each time the workspace is (re)loaded.
    /// </summary>
    public static class SetwiseRibbon
    {
        public const string TabTitle = "Setwise";

        /// <summary>Stable <see cref="RibbonTab.Id"/> — how the ribbon recognises the tab.</summary>
        public const string TabId = "ZALVERIX_TAB";

        /// <summary>Every setwise button with the icon it drew, so a colour-theme change can
        /// re-render them.</summary>
        private static readonly List<(RibbonButton Button, IconKind Icon)> Buttons
            = new List<(RibbonButton, IconKind)>();

        /// <summary>Every setwise panel by name, for Customize's whole-panel show/hide.</summary>
        private static readonly Dictionary<string, RibbonPanel> Panels
            = new Dictionary<string, RibbonPanel>(StringComparer.Ordinal);

        /// <summary>Every setwise button by command token, for Customize's per-button show/hide.</summary>
        private static readonly Dictionary<string, RibbonButton> ToolButtons
            = new Dictionary<string, RibbonButton>(StringComparer.Ordinal);

        /// <summary>
        /// Set by Start and cleared by Stop; Schedule refuses to queue while this is false, so
        /// events arriving after Stop cannot rebuild the tab.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// True while OnIdle is subscribed to Application.Idle, so several triggers before the next
        /// idle pass subscribe it only once, and Stop knows whether there is a handler to remove.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// The palette set whose WorkspaceLoaded we subscribed to, kept so a newer palette set can
        /// replace it and the old subscription can be removed.
        /// </summary>
        private static RibbonPaletteSet _hookedPaletteSet;

        public static void Start()
        {
            // A second Start is a no-op, so handlers are never subscribed twice.
            if (_started)
            {
                return;
            }
            _started = true;
            // Sets the UI theme mode from COLORTHEME before the tab exists; icons of any
            // already-registered buttons are re-rendered too.
            ApplyColorTheme();

            RibbonServices.RibbonPaletteSetCreated += OnPaletteSetCreated;
            Application.SystemVariableChanged += OnSystemVariableChanged;
            // Covers a palette set that already exists when Start runs, not just one created
            // later.
            HookPaletteSet();
            Schedule();
        }

        public static void Stop()
        {
            if (!_started)
            {
                return;
            }
            _started = false;
            // Unsubscribing is wrapped so a failure is logged rather than thrown out of shutdown;
            // _started is already false, so no new pass can be queued either way.
            try
            {
                RibbonServices.RibbonPaletteSetCreated -= OnPaletteSetCreated;
                Application.SystemVariableChanged -= OnSystemVariableChanged;
                if (_hookedPaletteSet != null)
                {
                    _hookedPaletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
                }
                _hookedPaletteSet = null;
                if (_pending)
                {
                    Application.Idle -= OnIdle;
                }
                _pending = false;
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon stop", ex);
            }
        }

        private static void OnPaletteSetCreated(object sender, EventArgs e)
        {
            try
            {
                HookPaletteSet();
                Schedule();
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon palette created", ex);
            }
        }

        private static void OnWorkspaceLoaded(object sender, EventArgs e)
        {
            Schedule();
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // A null variable name becomes empty and simply matches nothing.
                string name = e.Name ?? string.Empty;
                // A ribbon state change or a workspace switch can leave the ribbon without our
                // tab, so queue a check; Ensure does nothing if the tab is still there.
                if (name.Equals("RIBBONSTATE", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
                {
                    Schedule();
                }
                else if (name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase))
                {
                    // A theme switch needs no rebuild, only re-rendered icons.
                    ApplyColorTheme();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon system variable", ex);
            }
        }

        private static void HookPaletteSet()
        {
            RibbonPaletteSet set = RibbonServices.RibbonPaletteSet;
            // Null means the ribbon palette is not created yet; the same instance means it is
            // already hooked, so nothing is added twice.
            if (set == null || ReferenceEquals(set, _hookedPaletteSet))
            {
                return;
            }

            // Drop the subscription on the old palette set before moving to the new one.
            if (_hookedPaletteSet != null)
            {
                _hookedPaletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
            }
            set.WorkspaceLoaded += OnWorkspaceLoaded;
            _hookedPaletteSet = set;
        }

        private static void Schedule()
        {
            if (_pending || !_started)
            {
                return;
            }
            _pending = true;
            Application.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribe first so each scheduling runs one pass; clearing _pending before the
            // work lets events raised during Ensure queue another pass.
            Application.Idle -= OnIdle;
            _pending = false;
            try
            {
                HookPaletteSet();
                Ensure();
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon", ex);
            }
        }

        private static void Ensure()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // No ribbon yet, or the tab found by its stable Id, means there is nothing to build,
            // so repeated scheduling never duplicates the tab.
            if (ribbon == null || ribbon.FindTab(TabId) != null)
            {
                return;
            }

            var tab = new RibbonTab { Title = TabTitle, Id = TabId };
            // One handler serves every button; each button carries its own command token as
            // CommandParameter.
            var handler = new CommandHandler();

            var sources = new Dictionary<string, RibbonPanelSource>(StringComparer.Ordinal);
            // A rebuild makes new panel and button objects, so the lookup maps are refilled from
            // scratch.
            Panels.Clear();
            ToolButtons.Clear();
            // Panels appear in the order their names first occur among available commands; for
            // example, commands in panels A, B, A give panel A then B, with both A buttons in A's
            // source.
            foreach (CommandEntry command in CommandCatalog.All.Where(c => c.Available))
            {
                if (!sources.TryGetValue(command.Panel, out RibbonPanelSource source))
                {
                    source = new RibbonPanelSource { Title = command.Panel };
                    sources[command.Panel] = source;
                    var panel = new RibbonPanel { Source = source };
                    Panels[command.Panel] = panel;
                    tab.Panels.Add(panel);
                }
                // The Id prefix plus command token gives each button a stable Id, which SetIcons
                // uses to replace older registry entries.
                var button = new RibbonButton
                {
                    Id = "ZALVERIX_" + command.Command,
                    Text = command.Text,
                    ShowText = true,
                    ShowImage = command.Icon.HasValue,
                    Size = RibbonItemSize.Large,
                    Orientation = Orientation.Vertical,
                    CommandHandler = handler,
                    CommandParameter = command.Command,
                    ToolTip = command.Tip
                };
                if (command.Icon.HasValue)
                {
                    SetIcons(button, command.Icon.Value);
                }
                source.Items.Add(button);
                ToolButtons[command.Command] = button;
            }

            // Licence — added whether or not any command panel was built.
            tab.Panels.Add(LicenseCommands.RibbonPanel(handler, SetIcons));

            ribbon.Tabs.Add(tab);
            // Saved hide/show choices are applied to the fresh buttons before the user sees them.
            ApplyHiddenTools();
            Log.Info("Ribbon tab added");
        }

        public static IReadOnlyList<RibbonToolEntry> Tools()
        {
            return CommandCatalog.RibbonTools();
        }

        /// <summary>Apply Customize's saved hide/show set onto the ribbon — per button, and per
        /// panel once all of its setwise buttons are off.</summary>
        public static void ApplyHiddenTools()
        {
            try
            {
                IReadOnlyList<RibbonToolEntry> tools = Tools();
                // Tokens the user has switched off, resolved against the current tool list.
                HashSet<string> hidden = UserSettings.HiddenRibbonTools(tools);

                foreach (KeyValuePair<string, RibbonButton> tool in ToolButtons)
                {
                    // A button is visible unless its token is in the hidden set.
                    tool.Value.IsVisible = !hidden.Contains(tool.Key);
                }
                foreach (KeyValuePair<string, RibbonPanel> panel in Panels)
                {
                    // RibbonChoice.PanelShown decides each panel's visibility from the tool list
                    // and the hidden set.
                    panel.Value.IsVisible = RibbonChoice.PanelShown(tools, panel.Key, hidden);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon buttons", ex);
            }
        }

        /// <summary>
        /// The code treats COLORTHEME 0 as dark and any other value as light.
        /// </summary>
        private static bool IsDark => CommandContext.IntVariable("COLORTHEME") == 0;

        private static void SetIcons(RibbonButton button, IconKind icon)
        {
            // Removes any older entry with the same Id, so after a rebuild only the live button
            // object is re-rendered on a theme change.
            Buttons.RemoveAll(b => b.Button.Id == button.Id);
            Buttons.Add((button, icon));
            IconTone tone = IsDark ? IconTone.OnDark : IconTone.OnLight;
            // The large image is rendered at 32 px and the small image at 16 px, in the tone
            // matching the current theme.
            button.LargeImage = Icons.Bitmap(icon, 32, tone);
            button.Image = Icons.Bitmap(icon, 16, tone);
        }

        private static void ApplyColorTheme()
        {
            try
            {
                bool dark = IsDark;
                Theme.SetMode(dark ? ThemeMode.Dark : ThemeMode.Light);
                IconTone tone = dark ? IconTone.OnDark : IconTone.OnLight;
                // Re-renders every registered button in the new tone, at the same two sizes
                // SetIcons uses.
                foreach ((RibbonButton button, IconKind icon) in Buttons)
                {
                    button.LargeImage = Icons.Bitmap(icon, 32, tone);
                    button.Image = Icons.Bitmap(icon, 16, tone);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Ribbon theme", ex);
            }
        }

        /// <summary>
        /// Ribbon button clicks do not call the command directly — resolve the active document
        /// and let AutoCAD run the command on its own.
        /// </summary>
        private sealed class CommandHandler : ICommand
        {
            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Buttons are always enabled; CanExecuteChanged is never raised.
            /// </summary>
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                try
                {
                    // The command token is bound as RibbonCommandItem.CommandParameter.
                    string command = (parameter as RibbonCommandItem)?.CommandParameter as string
                                     ?? parameter as string;
                    if (string.IsNullOrEmpty(command))
                    {
                        return;
                    }

                    // With no active document, nothing is sent.
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    // The macro is queued to run as a command, activating the document, not
                    // wrapping up an inactive one, and not echoing the command.
                    doc?.SendStringToExecute(CommandText.RibbonMacro(command), true, false, false);
                }
                catch (Exception ex)
                {
                    Log.Error("Ribbon button", ex);
                }
            }
        }
    }
}

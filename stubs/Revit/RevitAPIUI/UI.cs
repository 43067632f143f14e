// Stand-in for Autodesk Revit's RevitAPIUI: Autodesk.Revit.UI, .UI.Selection and .UI.Events as plain data and raisable events.
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public enum UITheme { Light, Dark }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application { get; } = application;
    }

    public class UIApplication(ApplicationServices.Application application)
    {
        // Events are plain delegates: the host raises one by invoking it.
        public EventHandler<ViewActivatedEventArgs>? ViewActivated;
        public ApplicationServices.Application Application { get; } = application;
        public UIDocument? ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class UIControlledApplication(ApplicationServices.ControlledApplication controlledApplication)
    {
        public EventHandler<ThemeChangedEventArgs>? ThemeChanged;
        public ApplicationServices.ControlledApplication ControlledApplication { get; } = controlledApplication;
        public List<string> Tabs { get; } = [];
        public List<RibbonPanel> Panels { get; } = [];
        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"The tab {tabName} already exists.");
            Tabs.Add(tabName);
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            // Neither the tab nor the panel name is checked here, whereas Revit throws when the
            // tab does not exist or already has a panel with that name.
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public View ActiveView { get; set; } = null!;
        public Selection.Selection Selection { get; } = new();
        public List<UIView> OpenUIViews { get; } = [];
        public IList<UIView> GetOpenUIViews() => OpenUIViews;
        /// <summary>
        /// The view becomes active at once in this stub, whereas Revit only queues the change and
        /// switches views after the command returns control.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
        /// <summary>
        /// This stub's empty body does nothing, whereas Revit zooms the active view to show the
        /// given elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
    }

    public class UIView(ElementId viewId)
    {
        public ElementId ViewId { get; } = viewId;
        public (XYZ Corner1, XYZ Corner2)? ZoomedTo { get; private set; }
        /// <summary>
        /// This stub only records the two corners for inspection, whereas Revit actually zooms and
        /// centers the view on the rectangle.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => ZoomedTo = (viewCorner1, viewCorner2);
    }

    public class RibbonPanel(string tabName, string name)
    {
        public string TabName { get; } = tabName;
        public string Name { get; } = name;
        public bool Visible { get; set; } = true;
        public List<RibbonItem> Items { get; } = [];
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData data ? new PushButton(data) : new RibbonItem(itemData.Name);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData(string name)
    {
        public string Name { get; } = name;
        public string? ToolTip { get; set; }
    }

    public class PushButtonData(string name, string text, string assemblyName, string className) : RibbonItemData(name)
    {
        public string Text { get; } = text;
        public string AssemblyName { get; } = assemblyName;
        public string ClassName { get; } = className;
        public string? AvailabilityClassName { get; set; }
    }

    public class RibbonItem(string name)
    {
        public string Name { get; } = name;
        public bool Visible { get; set; } = true;
    }

    public class PushButton(PushButtonData data) : RibbonItem(data.Name)
    {
        public PushButtonData Data { get; } = data;
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
    }

    public class ExternalEvent
    {
        private ExternalEvent(IExternalEventHandler handler) => Handler = handler;
        public IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public ExternalEventRequest Raise()
        {
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            return ExternalEventRequest.Accepted;
        }
        // Revit's idle-time call of a raised event: the host runs it.
        public void Execute(UIApplication app)
        {
            IsPending = false;
            Handler.Execute(app);
        }
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum PickBoxStyle { Crossing, Enclosing, Directional }

    public class PickedBox(XYZ min, XYZ max)
    {
        public XYZ Min { get; } = min;
        public XYZ Max { get; } = max;
    }

    public class Selection
    {
        private List<ElementId> _ids = [];
        // The box the user will pick next; none means the pick is cancelled (Esc).
        public PickedBox? NextPickedBox { get; set; }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) =>
            NextPickedBox ?? throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs;

    public class ViewActivatedEventArgs(View currentActiveView) : EventArgs
    {
        public View CurrentActiveView { get; } = currentActiveView;
    }
}

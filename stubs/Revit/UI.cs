/*
 * Stand-in for Revit's UI API (Autodesk.Revit.UI, .UI.Selection), not Revit itself. External events
 * run only when the host calls ExternalEvent.RunPending, as Revit runs them when idle; Raise itself
 * never runs the handler.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.Distinct().ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        /// <summary>
        /// Works at any time here; Revit throws when Create is called outside a valid API context.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (Raised.Contains(this)) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>What Revit does when idle: runs each raised event's handler once; returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            var due = Raised.ToList();
            Raised.Clear();
            foreach (var e in due) e._handler.Execute(app);
            return due.Count;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
    }

    public class UIApplication
    {
        public UIApplication(Application application) => Application = application;
        public Application Application { get; }
        /// <summary>
        /// Settable here so a host can open a document; Revit's property is read-only.
        /// </summary>
        public UIDocument? ActiveUIDocument { get; set; }
        /// <summary>
        /// Zero unless a host sets it; in Revit this property is read-only and gives the main
        /// window's handle.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication controlledApplication) =>
            ControlledApplication = controlledApplication;

        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<ApplicationClosingEventArgs>? ApplicationClosing;
        public event EventHandler<ViewActivatedEventArgs>? ViewActivated;

        public void RaiseApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());
        public void RaiseViewActivated(ViewActivatedEventArgs args) => ViewActivated?.Invoke(this, args);
    }
}

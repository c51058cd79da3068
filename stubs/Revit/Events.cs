/*
 * Stand-in for Revit's event arguments, applications and add-in attributes (Autodesk.Revit.DB.Events,
 * .UI.Events, .ApplicationServices, .Attributes), not Revit itself. The Raise* methods let a host
 * or a test fire the events Revit would fire.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added, _deleted, _modified;

        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added,
            ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            _document = document;
            _added = added;
            _deleted = deleted;
            _modified = modified;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ApplicationClosingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs
    {
        /// <summary>
        /// Revit's arguments also carry the previous active view and the document; this stub keeps
        /// only the current view.
        /// </summary>
        public ViewActivatedEventArgs(View? currentActiveView) => CurrentActiveView = currentActiveView;
        public View? CurrentActiveView { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public List<Document> Documents { get; } = new();
    }

    public class ControlledApplication
    {
        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Only Manual here; Revit's TransactionMode also has ReadOnly.
    /// </summary>
    public enum TransactionMode { Manual }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) => Option = option;
        public RegenerationOption Option { get; }
    }
}

/*
 * Stand-in for Revit's database API (Autodesk.Revit.DB), not Revit itself: an in-memory model with
 * only the members FilterLab calls, plus public constructors, setters and Document.Add so a host
 * or a test can build a model. Revit can't be had on this machine.
 */
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public sealed class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1);

    public ElementId(long value) => Value = value;

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public enum StorageType { None, Integer, Double, String, ElementId }

public enum CategoryType { Invalid, Model, Annotation }

public class Category
{
    public Category(string name, CategoryType categoryType)
    {
        Name = name;
        CategoryType = categoryType;
    }

    public string Name { get; }
    public CategoryType CategoryType { get; }
}

public class Definition
{
    public Definition(string name) => Name = name;
    public string Name { get; }
}

public class Parameter
{
    private readonly Guid? _guid;
    private readonly object? _value;
    private readonly string? _valueString;

    /// <param name="valueString">The formatted, unit-aware text, such as "3000 mm"; numbers without one format plainly.</param>
    public Parameter(string name, StorageType storageType, object? value, string? valueString = null, Guid? sharedGuid = null)
    {
        Definition = new Definition(name);
        StorageType = storageType;
        _value = value;
        _valueString = valueString;
        _guid = sharedGuid;
    }

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsShared => _guid.HasValue;
    public Guid GUID => _guid ?? throw new InvalidOperationException("参数不是共享参数。");

    public string? AsString() => StorageType == StorageType.String ? _value as string : null;

    public string? AsValueString() => StorageType switch
    {
        StorageType.Integer or StorageType.Double or StorageType.ElementId =>
            _valueString ?? Convert.ToString(_value, CultureInfo.InvariantCulture),
        _ => _valueString,
    };
}

public class Element
{
    public Document? Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId { get; internal set; } = string.Empty;
    public Category? Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<Parameter> Parameters { get; } = new();
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    public ElementId GetTypeId() => TypeId;
}

public class ElementType : Element
{
    public string FamilyName { get; set; } = string.Empty;
}

public class Family : Element
{
    public bool IsInPlace { get; set; }
}

public class FamilySymbol : ElementType
{
    public Family? Family { get; set; }
}

public class FamilyInstance : Element
{
    public FamilySymbol? Symbol => Document?.GetElement(TypeId) as FamilySymbol;
}

public class Level : Element { }

public class ElementSet { }

public class View : Element
{
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();

    /// <summary>The elements this view shows; its collector yields these.</summary>
    public HashSet<ElementId> ShownElementIds { get; } = new();

    public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
        _overrides.TryGetValue(id, out var ogs) ? ogs : new OverrideGraphicSettings();

    public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
    {
        Document?.EnsureModifiable();
        _overrides[id] = settings;
    }
}

public class Color
{
    public Color(byte red, byte green, byte blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
    }

    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
}

public class OverrideGraphicSettings
{
    public Color? ProjectionLineColor { get; private set; }
    public Color? CutLineColor { get; private set; }
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color? SurfaceForegroundPatternColor { get; private set; }
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color? CutForegroundPatternColor { get; private set; }

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
}

public class FillPattern
{
    public FillPattern(bool isSolidFill) => IsSolidFill = isSolidFill;
    public bool IsSolidFill { get; }
}

public class FillPatternElement : Element
{
    private readonly FillPattern _pattern;
    public FillPatternElement(FillPattern pattern) => _pattern = pattern;
    public FillPattern GetFillPattern() => _pattern;
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    /// <summary>
    /// Enumerating this collector with no filter yields every element; Revit throws instead until a
    /// filter such as OfClass or WhereElementIsNotElementType has been applied.
    /// </summary>
    public FilteredElementCollector(Document document) => _elements = document.Elements;

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        // An id that is not a view gives an empty collector here; Revit throws an
        // ArgumentException for such an id.
        var shown = (document.GetElement(viewId) as View)?.ShownElementIds ?? new HashSet<ElementId>();
        _elements = document.Elements.Where(e => shown.Contains(e.Id));
    }

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> predicate)
    {
        _elements = _elements.Where(predicate).ToList();
        return this;
    }
}

public class Document
{
    private readonly SortedDictionary<long, Element> _elements = new();
    private long _nextId = 1;

    public string Title { get; set; } = string.Empty;
    public string PathName { get; set; } = string.Empty;
    public View? ActiveView { get; set; }
    public bool IsValidObject { get; private set; } = true;
    internal Transaction? OpenTransaction { get; set; }
    internal IEnumerable<Element> Elements => _elements.Values;

    /// <summary>Builds the model: gives the element the next id and makes it part of this document.</summary>
    public ElementId Add(Element element)
    {
        element.Document = this;
        element.Id = new ElementId(_nextId++);
        element.UniqueId = Guid.NewGuid().ToString("D") + "-" + element.Id.Value.ToString("x8");
        _elements[element.Id.Value] = element;
        return element.Id;
    }

    public Element? GetElement(ElementId id) => _elements.GetValueOrDefault(id.Value);

    /// <summary>
    /// Removes only the given element and returns just its id; Revit also deletes the elements that
    /// depend on it and returns their ids as well.
    /// </summary>
    public ICollection<ElementId> Delete(ElementId id)
    {
        EnsureModifiable();
        return _elements.Remove(id.Value) ? new List<ElementId> { id } : new List<ElementId>();
    }

    public void Close() => IsValidObject = false;

    internal void EnsureModifiable()
    {
        if (!IsValidObject) throw new InvalidOperationException("文档已关闭。");
        if (OpenTransaction is null) throw new InvalidOperationException("修改文档需要先启动事务。");
    }
}

public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

public class Transaction : IDisposable
{
    private readonly Document _document;

    public Transaction(Document document, string name)
    {
        _document = document;
        Name = name;
    }

    public string Name { get; }

    public TransactionStatus Status { get; private set; }

    public TransactionStatus Start()
    {
        // Checks only for another open transaction; Revit also throws when the document can't be
        // modified, as inside a DocumentChanged handler.
        if (_document.OpenTransaction is not null) throw new InvalidOperationException("已有事务在进行。");
        _document.OpenTransaction = this;
        return Status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => End(TransactionStatus.Committed);

    /// <summary>Ends an unfinished transaction; its changes are kept, as the stand-in keeps no undo record.</summary>
    public void Dispose()
    {
        if (Status == TransactionStatus.Started) End(TransactionStatus.RolledBack);
    }

    private TransactionStatus End(TransactionStatus status)
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("事务尚未启动。");
        _document.OpenTransaction = null;
        return Status = status;
    }
}

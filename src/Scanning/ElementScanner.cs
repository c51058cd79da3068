/*
 * Turns Revit elements into cached records and reads parameter values for rule evaluation.
 * CollectElementIds picks the candidate ids for a scope. TryAddElement then turns each element
 * into an ElementRecord and counts every instance and type parameter it carries into the cache's
 * catalog index. During evaluation, BuildEvaluationRecord pairs a cached record with values read
 * live through ReadParameter, which finds a parameter by shared GUID or by name via Matches and
 * converts it with ToValue. Revit calls are wrapped so that an element whose data cannot be read
 * yields null or an empty string rather than an exception.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilterLab.Core.Model;
using FilterLab.Core.Rules;

namespace FilterLab.Scanning;

/// <summary>
/// Builds the cross-category element records of a scan and the parameter catalog,
/// and reads parameters live for rule evaluation.
/// </summary>
internal static class ElementScanner
{
    /// <summary>
    /// Collects candidate element ids for the scan scope, distinct and ordered by id.
    /// </summary>
    public static IReadOnlyList<ElementId> CollectElementIds(UIApplication app, ScanScope scope)
    {
        // Throws with a message when no document is active; ScanJob's constructor depends on this
        // to refuse a scan.
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
        {
            throw new InvalidOperationException("当前没有打开的文档。");
        }

        var doc = uiDoc.Document;
        // The active-view collector returns only elements visible in that view. A selection may
        // include element types, which TryAddElement later rejects. Any other scope value scans
        // the whole document.
        IEnumerable<ElementId> ids = scope switch
        {
            ScanScope.ActiveView => new FilteredElementCollector(doc, doc.ActiveView.Id)
                .WhereElementIsNotElementType()
                .ToElementIds(),
            ScanScope.Selection => uiDoc.Selection.GetElementIds(),
            _ => new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToElementIds()
        };

        // Distinct drops repeated ids, and ordering by numeric id gives a fixed processing order
        // across chunks.
        return ids.Distinct().OrderBy(id => id.Value).ToList();
    }

    /// <summary>
    /// Adds one element to the cache if it is a model-category instance, and records its
    /// instance and type parameters in the catalog. Everything is wrapped in
    /// try/catch because scans run against real projects.
    /// </summary>
    public static ElementRecord? TryAddElement(Document doc, Element element, ScanCache cache)
    {
        // Any failure drops the element by returning null, which ScanJob counts as skipped.
        try
        {
            // Element types are never cached as records; their parameters enter the catalog only
            // through the instances that use them.
            if (element is ElementType)
            {
                return null;
            }

            var category = element.Category;
            // Only model-category elements are kept; uncategorised elements and other category
            // types return null.
            if (category is null || category.CategoryType != CategoryType.Model)
            {
                return null;
            }

            var typeElement = GetTypeElement(doc, element);
            // An element without a type gets an empty TypeName and a TypeId of -1.
            var record = new ElementRecord
            {
                Id = element.Id.Value,
                UniqueId = element.UniqueId ?? string.Empty,
                CategoryName = category.Name ?? string.Empty,
                FamilyName = ReadFamilyName(element, typeElement),
                TypeName = typeElement?.Name ?? string.Empty,
                TypeId = typeElement?.Id.Value ?? -1L,
                LevelName = ReadLevelName(doc, element),
                IsInPlace = (element as FamilyInstance)?.Symbol?.Family?.IsInPlace == true
            };

            // Each parameter occurrence adds one to its catalog entry's ElementCount, so the count
            // reflects how many elements carry the parameter.
            foreach (Parameter parameter in element.Parameters)
            {
                AddCatalog(cache, parameter, ParameterScope.Instance);
            }

            // Type parameters are counted once per instance, not once per type; 40 instances of
            // one type add 40 to each of that type's entries.
            if (typeElement is not null)
            {
                foreach (Parameter parameter in typeElement.Parameters)
                {
                    AddCatalog(cache, parameter, ParameterScope.Type);
                }
            }

            // The record and the category count are added only after every read above has
            // succeeded.
            cache.Elements.Add(record);
            // TryGetValue leaves existing at 0 for a new category, so its first element stores 1.
            cache.CategoryCounts.TryGetValue(record.CategoryName, out var existing);
            cache.CategoryCounts[record.CategoryName] = existing + 1;
            return record;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the evaluation view of a cached record for the references a rule set
    /// touches: instance parameters are read from the element, type parameters from its
    /// type. Type values are read at most once per current type across the whole run.
    /// </summary>
    public static ElementRecord BuildEvaluationRecord(
        Document doc,
        Element element,
        ElementRecord meta,
        IReadOnlyList<ParameterRef> references,
        Dictionary<long, List<ParameterValue>> typeCache)
    {
        // A fresh copy is built so the cached record is never modified, and repeated runs cannot
        // pile values onto it.
        var record = new ElementRecord
        {
            Id = meta.Id,
            UniqueId = meta.UniqueId,
            CategoryName = meta.CategoryName,
            FamilyName = meta.FamilyName,
            TypeName = meta.TypeName,
            TypeId = meta.TypeId,
            LevelName = meta.LevelName,
            IsInPlace = meta.IsInPlace
        };

        // Instance references are read straight from the element. A reference that is not found is
        // left out, so looking it up later finds nothing.
        foreach (var reference in references)
        {
            if (reference.Scope != ParameterScope.Instance)
            {
                continue;
            }

            var value = ReadParameter(element, reference);
            if (value is not null)
            {
                record.Parameters.Add(value);
            }
        }

        var typeReferences = references.Where(r => r.Scope == ParameterScope.Type).ToList();
        if (typeReferences.Count > 0)
        {
            var typeElement = GetTypeElement(doc, element);
            if (typeElement is not null)
            {
                // The cache is keyed by the element's current type id, so an element retyped since
                // the scan reads its new type. The first element of each type reads all type
                // references and later elements reuse that list; for example, 300 doors of 2
                // types cause only two reads.
                if (!typeCache.TryGetValue(typeElement.Id.Value, out var typeValues))
                {
                    typeValues = new List<ParameterValue>();
                    foreach (var reference in typeReferences)
                    {
                        var value = ReadParameter(typeElement, reference);
                        if (value is not null)
                        {
                            typeValues.Add(value);
                        }
                    }

                    typeCache[typeElement.Id.Value] = typeValues;
                }

                // Copies the shared type values into this record's list, so the cached list itself
                // is not changed.
                record.Parameters.AddRange(typeValues);
            }
        }

        return record;
    }

    /// <summary>
    /// Reads one parameter from an element or element type as a structural value.
    /// </summary>
    public static ParameterValue? ReadParameter(Element element, ParameterRef reference)
    {
        try
        {
            // The first parameter that matches the reference wins.
            foreach (Parameter parameter in element.Parameters)
            {
                if (!Matches(parameter, reference))
                {
                    continue;
                }

                // The returned value takes its scope from the reference, not from which element it
                // was found on.
                return ToValue(parameter, reference.Scope);
            }
        }
        catch
        {
            // Skip elements whose parameters cannot be read safely.
        }

        return null;
    }

    /// <summary>
    /// The element's current element type, or null if it has none.
    /// </summary>
    public static Element? GetTypeElement(Document doc, Element element)
    {
        try
        {
            // An element with no type reports InvalidElementId and yields null.
            var typeId = element.GetTypeId();
            return typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When the reference carries a shared GUID, the name is ignored and only a shared parameter
    /// with that GUID matches. Without a GUID, the names are compared ignoring case.
    /// </summary>
    private static bool Matches(Parameter? parameter, ParameterRef reference)
    {
        if (parameter is null)
        {
            return false;
        }

        // Shared references match by GUID, which is stable when a source parameter is
        // renamed; references without a GUID fall back to name matching.
        if (!string.IsNullOrEmpty(reference.SharedGuid))
        {
            try
            {
                return parameter.IsShared &&
                       string.Equals(parameter.GUID.ToString("D"), reference.SharedGuid, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        var definition = parameter.Definition;
        return definition is not null && string.Equals(definition.Name, reference.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static ParameterValue ToValue(Parameter parameter, ParameterScope scope)
    {
        var display = string.Empty;
        try
        {
            // AsValueString gives the formatted, unit-aware text.
            display = parameter.AsValueString() ?? string.Empty;
        }
        catch
        {
            // Keep the raw display fallback below.
        }

        // Falls back to the raw string when no formatted text exists. For non-string storage this
        // can leave the display empty.
        if (string.IsNullOrEmpty(display))
        {
            try
            {
                display = parameter.AsString() ?? string.Empty;
            }
            catch
            {
                // Leave empty display.
            }
        }

        string? sharedGuid = null;
        try
        {
            if (parameter.IsShared)
            {
                // The "D" format, hyphenated with no braces, is the same form Matches and
                // AddCatalog use, so the GUID strings compare equal.
                sharedGuid = parameter.GUID.ToString("D");
            }
        }
        catch
        {
            // Leave null.
        }

        return new ParameterValue
        {
            Name = parameter.Definition?.Name ?? string.Empty,
            Scope = scope,
            StorageKind = MapStorage(parameter.StorageType),
            SharedGuid = sharedGuid,
            DisplayValue = display
        };
    }

    private static void AddCatalog(ScanCache cache, Parameter? parameter, ParameterScope scope)
    {
        try
        {
            var name = parameter?.Definition?.Name;
            // Parameters without a usable name are not catalogued.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            string? sharedGuid = null;
            // A non-blank name implies the parameter is non-null, which makes the null-forgiving
            // operator hold.
            if (parameter!.IsShared)
            {
                sharedGuid = parameter.GUID.ToString("D");
            }

            var storageKind = MapStorage(parameter.StorageType);
            // Gives keys such as "Instance|Mark" for a plain parameter, or "Type|guid:" followed
            // by the GUID for a shared one.
            var key = ParameterCatalogEntry.MakeKey(scope, name, sharedGuid);
            // The storage kind and name are recorded from the first sighting only; later
            // occurrences only raise the count.
            if (!cache.ParameterIndex.TryGetValue(key, out var entry))
            {
                entry = new ParameterCatalogEntry
                {
                    Name = name,
                    Scope = scope,
                    StorageKind = storageKind,
                    SharedGuid = sharedGuid
                };
                cache.ParameterIndex[key] = entry;
            }

            entry.ElementCount++;
        }
        catch
        {
            // Skip parameters that cannot be enumerated safely.
        }
    }

    /// <summary>
    /// Family name: from the symbol's family for family instances, otherwise from the
    /// element type's family name.
    /// </summary>
    private static string ReadFamilyName(Element element, Element? typeElement)
    {
        // Family instances take the name from their symbol's family; other elements, such as
        // system-family elements, take the type's FamilyName. An empty string is returned when
        // neither applies.
        try
        {
            if (element is FamilyInstance instance)
            {
                return instance.Symbol?.Family?.Name ?? string.Empty;
            }

            if (typeElement is ElementType elementType)
            {
                return elementType.FamilyName ?? string.Empty;
            }
        }
        catch
        {
            // Leave empty.
        }

        return string.Empty;
    }

    private static string ReadLevelName(Document doc, Element element)
    {
        try
        {
            // Elements without a level report InvalidElementId and get an empty level name.
            var levelId = element.LevelId;
            if (levelId != ElementId.InvalidElementId)
            {
                return doc.GetElement(levelId)?.Name ?? string.Empty;
            }
        }
        catch
        {
            // Leave empty.
        }

        return string.Empty;
    }

    private static ParameterStorageKind MapStorage(StorageType storageType)
    {
        // Any storage type without a case here maps to Other.
        return storageType switch
        {
            StorageType.String => ParameterStorageKind.String,
            StorageType.Integer => ParameterStorageKind.Integer,
            StorageType.Double => ParameterStorageKind.Double,
            StorageType.ElementId => ParameterStorageKind.ElementId,
            StorageType.None => ParameterStorageKind.None,
            _ => ParameterStorageKind.Other
        };
    }
}

/*
 * Evaluates the cached scan records against a rule set or one parameter. Each record is re-fetched
 * from the live document by id, and ids that no longer resolve are skipped. Run evaluates every
 * element of the chosen categories and buckets the matches under MakeGroupKey. Expand repeats the
 * same evaluation but keeps only records whose key equals the one passed in, so a key taken from
 * Run selects the same group. GetParameterValues and GetColorGroups share the category filter and
 * a per-type value cache; they differ in whether blank values are kept and in what each bucket
 * holds. Every entry point returns an empty result when no category is given.
 */
using Autodesk.Revit.DB;
using FilterLab.Core.Model;
using FilterLab.Core.Rules;

namespace FilterLab.Scanning;

/// <summary>
/// Applies a rule set to the cached scan and renders the result as UI payloads.
/// Rule parameters are re-read live from Revit so they reflect the current
/// document state; elements deleted since the scan are skipped.
/// </summary>
internal static class ApplyEngine
{
    /// <summary>
    /// Caps the detail rows Expand builds; matches past the cap still raise Total and set
    /// Truncated.
    /// </summary>
    private const int ExpandLimit = 500;
    /// <summary>
    /// Caps the number of value buckets returned by GetParameterValues and GetColorGroups, while
    /// Distinct still reports the full count.
    /// </summary>
    private const int ValueLimit = 200;

    /// <summary>
    /// Group key: category, family, type name and type id joined by a unit separator.
    /// </summary>
    public static string MakeGroupKey(ElementRecord record)
        => record.CategoryName + "\x1F" + record.FamilyName + "\x1F" + record.TypeName + "\x1F" + record.TypeId;

    /// <summary>
    /// Evaluates every cached element of the chosen categories against the rule set.
    /// Rule parameters are resolved live from Revit (instance + type); matches are
    /// grouped by family type.
    /// </summary>
    public static ApplyResult Run(Document doc, ScanCache cache, IReadOnlyCollection<string> categories, RuleSet ruleSet)
    {
        // Category names compare case-insensitively, so names that differ only in case select the
        // same records, and duplicate names in the input collapse.
        var onlyCategories = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
        var result = new ApplyResult();
        // With no categories nothing can match, so the empty result returns before any element is
        // read.
        if (onlyCategories.Count == 0)
        {
            return result;
        }

        // Materialised once so every element is evaluated against the same references in the same
        // order.
        var parameterRefs = ruleSet.EnumerateParameterRefs().ToList();
        // Shared by all elements of this run: BuildEvaluationRecord reads type parameter values
        // once per current type and reuses them for every other element of that type.
        var typeCache = new Dictionary<long, List<ParameterValue>>();
        // Ordinal comparison suits the key, which embeds a numeric type id and exact names.
        var groups = new Dictionary<string, ResultGroup>(StringComparer.Ordinal);

        foreach (var record in cache.Elements)
        {
            if (!onlyCategories.Contains(record.CategoryName))
            {
                continue;
            }

            // The cache holds only ids and metadata, so the element is fetched again; rule values
            // then reflect edits made since the scan, and an element deleted since then yields
            // null and is skipped.
            var element = doc.GetElement(new ElementId(record.Id));
            if (element is null)
            {
                continue;
            }

            // The evaluation record combines the cached metadata with live values, and only for
            // the parameters the rule set references.
            var evaluationRecord = ElementScanner.BuildEvaluationRecord(doc, element, record, parameterRefs, typeCache);
            var evaluation = RuleEvaluator.Evaluate(evaluationRecord, ruleSet);
            if (!evaluation.Matched)
            {
                continue;
            }

            result.Matched++;
            // Matches of the same category, family, type name and type id share one key. For
            // example, three matched doors of one type end up as three ids in a single group.
            var groupKey = MakeGroupKey(record);
            if (!groups.TryGetValue(groupKey, out var group))
            {
                group = new ResultGroup
                {
                    Key = groupKey,
                    Category = record.CategoryName,
                    Family = record.FamilyName,
                    TypeName = record.TypeName,
                    TypeId = record.TypeId
                };
                groups[groupKey] = group;
            }

            group.Ids.Add(record.Id);
        }

        // Groups are ordered by category, family and type name, ignoring case. TypeId breaks ties,
        // so two types with the same names in the same family keep a fixed order.
        result.Groups.AddRange(
            groups.Values
                .OrderBy(g => g.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Family, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.TypeId));
        return result;
    }

    /// <summary>
    /// Matched elements of one result group, capped at <see cref="ExpandLimit"/>;
    /// the total still counts every match.
    /// </summary>
    public static ExpandResult Expand(Document doc, ScanCache cache, IReadOnlyCollection<string> categories, RuleSet ruleSet, string key)
    {
        // Uses the same category filter as Run, so a key produced by Run can be found again here.
        var onlyCategories = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
        var result = new ExpandResult();
        if (onlyCategories.Count == 0)
        {
            return result;
        }

        var parameterRefs = ruleSet.EnumerateParameterRefs().ToList();
        var typeCache = new Dictionary<long, List<ParameterValue>>();
        foreach (var record in cache.Elements)
        {
            if (!onlyCategories.Contains(record.CategoryName))
            {
                continue;
            }

            // The key is checked before GetElement, so only records of the requested group pay for
            // a live read and an evaluation.
            if (!string.Equals(MakeGroupKey(record), key, StringComparison.Ordinal))
            {
                continue;
            }

            var element = doc.GetElement(new ElementId(record.Id));
            if (element is null)
            {
                continue;
            }

            var evaluationRecord = ElementScanner.BuildEvaluationRecord(doc, element, record, parameterRefs, typeCache);
            var evaluation = RuleEvaluator.Evaluate(evaluationRecord, ruleSet);
            if (!evaluation.Matched)
            {
                continue;
            }

            // Total is counted before the cap check. With 650 matches, Total is 650, Elements
            // holds 500 rows and Truncated is true.
            result.Total++;
            if (result.Elements.Count >= ExpandLimit)
            {
                result.Truncated = true;
                // Continues rather than breaks so that Total keeps counting matches past the cap.
                continue;
            }

            // Values follows the order of parameterRefs, and a reference the element lacks shows
            // as an empty string. MatchedRules joins the descriptions of the rules that matched
            // into one string.
            result.Elements.Add(new ElementDetail
            {
                Id = record.Id,
                LevelName = record.LevelName,
                Values = parameterRefs.Select(r => new ParameterDisplay
                {
                    Name = r.Name,
                    Scope = r.Scope.ToString(),
                    DisplayValue = evaluationRecord.FindParameter(r)?.DisplayValue ?? string.Empty
                }).ToList(),
                MatchedRules = string.Join("；", evaluation.Matches.Select(m => m.Description))
            });
        }

        return result;
    }

    /// <summary>
    /// Distinct non-blank displayed values of the targeted parameter with their element
    /// counts, most frequent first and capped at <see cref="ValueLimit"/>. Values are read
    /// live; type parameters are read once per element type.
    /// </summary>
    public static ParameterValuesResult GetParameterValues(Document doc, ScanCache cache, IReadOnlyCollection<string> categories, ParameterRef reference)
    {
        var onlyCategories = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
        var result = new ParameterValuesResult();
        if (onlyCategories.Count == 0)
        {
            return result;
        }

        // Ordinal keys mean display values that differ only in case are counted separately.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Maps an element's current type id to the type parameter's display value. An empty string
        // is stored when the type or the parameter is missing, so the lookup is not repeated for
        // that type.
        var typeValueCache = new Dictionary<long, string>();
        foreach (var record in cache.Elements)
        {
            if (!onlyCategories.Contains(record.CategoryName))
            {
                continue;
            }

            var element = doc.GetElement(new ElementId(record.Id));
            if (element is null)
            {
                continue;
            }

            string? value;
            // For a type-scope reference, elements whose current type is the same reuse the first
            // value read for that type.
            if (reference.Scope == ParameterScope.Type)
            {
                var typeElement = ElementScanner.GetTypeElement(doc, element);
                var typeId = typeElement?.Id.Value ?? -1L;
                if (!typeValueCache.TryGetValue(typeId, out var cached))
                {
                    cached = typeElement is not null ? ElementScanner.ReadParameter(typeElement, reference)?.DisplayValue ?? string.Empty : string.Empty;
                    typeValueCache[typeId] = cached;
                }

                value = cached;
            }
            else
            {
                // For instance scope the value is null when no parameter on the element matches
                // the reference.
                value = ElementScanner.ReadParameter(element, reference)?.DisplayValue;
            }

            // Missing, empty or whitespace-only values are not counted, so Distinct covers only
            // non-blank values.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // For a value not seen before, TryGetValue leaves count at 0, so the first occurrence
            // stores 1.
            counts.TryGetValue(value, out var count);
            counts[value] = count + 1;
        }

        result.Distinct = counts.Count;
        // Values are ordered by count, highest first, then by value ignoring case. For example,
        // C:5, A:3, b:3 comes out as C, A, b before the cap is applied.
        result.Values.AddRange(counts
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Take(ValueLimit)
            .Select(kv => new ValueCount { Value = kv.Key, Count = kv.Value }));
        return result;
    }

    /// <summary>
    /// Element ids grouped by their live displayed value of the targeted parameter, for
    /// the auto-color command. Type parameters are read once per element type.
    /// </summary>
    public static ColorGroupsResult GetColorGroups(Document doc, ScanCache cache, IReadOnlyCollection<string> categories, ParameterRef reference)
    {
        var onlyCategories = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
        var result = new ColorGroupsResult();
        if (onlyCategories.Count == 0)
        {
            return result;
        }

        // Unlike GetParameterValues, every element lands in a group, and elements with a blank or
        // missing value share the empty-string group.
        var groups = new Dictionary<string, ColorValueGroup>(StringComparer.Ordinal);
        var typeValueCache = new Dictionary<long, string>();
        foreach (var record in cache.Elements)
        {
            if (!onlyCategories.Contains(record.CategoryName))
            {
                continue;
            }

            var element = doc.GetElement(new ElementId(record.Id));
            if (element is null)
            {
                continue;
            }

            string value;
            if (reference.Scope == ParameterScope.Type)
            {
                var typeElement = ElementScanner.GetTypeElement(doc, element);
                var typeId = typeElement?.Id.Value ?? -1L;
                if (!typeValueCache.TryGetValue(typeId, out var cached))
                {
                    cached = typeElement is not null ? ElementScanner.ReadParameter(typeElement, reference)?.DisplayValue ?? string.Empty : string.Empty;
                    typeValueCache[typeId] = cached;
                }

                value = cached;
            }
            else
            {
                // A missing instance parameter maps to the empty string, so those elements join
                // the empty-value group instead of being dropped.
                value = ElementScanner.ReadParameter(element, reference)?.DisplayValue ?? string.Empty;
            }

            if (!groups.TryGetValue(value, out var group))
            {
                group = new ColorValueGroup { Value = value };
                groups[value] = group;
            }

            group.Ids.Add(record.Id);
        }

        result.Distinct = groups.Count;
        // The full sorted list is kept so that Truncated can compare its length against the cap.
        var sorted = groups.Values
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        result.Groups.AddRange(sorted.Take(ValueLimit));
        // Truncated is set when there are more than 200 distinct values; ids in the dropped groups
        // appear in no returned group.
        result.Truncated = sorted.Count > ValueLimit;
        return result;
    }
}

/*
 * A rule set is a list of groups: an element matches when every rule of at least one group holds.
 */
using FilterLab.Core.Model;
using FilterLab.Scanning;

namespace FilterLab.Core.Rules;

public enum RuleOperator
{
    Equals,
    NotEquals,
    Contains,
    NotContains,
    GreaterThan,
    LessThan,
    IsEmpty,
    IsNotEmpty,
}

public class FilterRule
{
    public ParameterRef Parameter { get; set; } = new();
    public RuleOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;
}

public class RuleGroup
{
    public List<FilterRule>? Rules { get; set; } = new();
}

public class RuleSet
{
    public List<RuleGroup> Groups { get; set; } = new();

    /// <summary>
    /// The distinct parameter references of all rules, keyed as the scan catalog keys them, in
    /// order of first appearance.
    /// </summary>
    public IEnumerable<ParameterRef> EnumerateParameterRefs()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return Groups.SelectMany(g => g.Rules ?? new List<FilterRule>())
            .Select(r => r.Parameter)
            .Where(p => p is not null && seen.Add(ParameterCatalogEntry.MakeKey(p.Scope, p.Name, p.SharedGuid)))
            .ToList();
    }
}

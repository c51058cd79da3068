/*
 * Evaluates one element record against a rule set. Groups without rules are skipped; with no rule
 * at all every element matches. Otherwise an element matches when all rules of at least one group
 * hold, and Matches lists the rules of every group that held. A missing parameter reads as "".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FilterLab.Core.Model;

namespace FilterLab.Core.Rules;

public class RuleMatch
{
    public FilterRule Rule { get; set; } = new();
    public string Description { get; set; } = string.Empty;
}

public class RuleEvaluation
{
    public bool Matched { get; set; }
    public List<RuleMatch> Matches { get; } = new();
}

public static class RuleEvaluator
{
    private static readonly Regex LeadingNumber = new(@"^[-+]?(\d+(\.\d*)?|\.\d+)", RegexOptions.CultureInvariant);

    public static RuleEvaluation Evaluate(ElementRecord record, RuleSet ruleSet)
    {
        var result = new RuleEvaluation();
        var groups = ruleSet.Groups.Where(g => g.Rules is { Count: > 0 }).ToList();
        if (groups.Count == 0)
        {
            result.Matched = true;
            return result;
        }

        foreach (var group in groups)
        {
            if (!group.Rules!.All(rule => Holds(record, rule))) continue;
            result.Matched = true;
            result.Matches.AddRange(group.Rules!.Select(rule => new RuleMatch { Rule = rule, Description = Describe(rule) }));
        }
        return result;
    }

    private static bool Holds(ElementRecord record, FilterRule rule)
    {
        var actual = (record.FindParameter(rule.Parameter)?.DisplayValue ?? string.Empty).Trim();
        var expected = (rule.Value ?? string.Empty).Trim();
        return rule.Operator switch
        {
            RuleOperator.Equals => SameValue(actual, expected),
            RuleOperator.NotEquals => !SameValue(actual, expected),
            RuleOperator.Contains => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            RuleOperator.NotContains => !actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            RuleOperator.GreaterThan => Compare(actual, expected) > 0,
            RuleOperator.LessThan => Compare(actual, expected) < 0,
            RuleOperator.IsEmpty => actual.Length == 0,
            RuleOperator.IsNotEmpty => actual.Length > 0,
            _ => false,
        };
    }

    /// <summary>Equal as text ignoring case, or two equal leading numbers ("3000 mm" and "3000").</summary>
    private static bool SameValue(string actual, string expected) =>
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) || Compare(actual, expected) == 0;

    /// <summary>Compares the leading numbers of both sides; null when either has none.</summary>
    private static int? Compare(string actual, string expected) =>
        ReadNumber(actual) is { } a && ReadNumber(expected) is { } b ? a.CompareTo(b) : null;

    private static double? ReadNumber(string text)
    {
        var match = LeadingNumber.Match(text);
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : null;
    }

    private static string Describe(FilterRule rule)
    {
        var scope = rule.Parameter.Scope == ParameterScope.Type ? "类型" : "实例";
        var text = rule.Operator switch
        {
            RuleOperator.Equals => "等于",
            RuleOperator.NotEquals => "不等于",
            RuleOperator.Contains => "包含",
            RuleOperator.NotContains => "不包含",
            RuleOperator.GreaterThan => "大于",
            RuleOperator.LessThan => "小于",
            RuleOperator.IsEmpty => "为空",
            _ => "不为空",
        };
        var value = rule.Operator is RuleOperator.IsEmpty or RuleOperator.IsNotEmpty ? string.Empty : " " + rule.Value;
        return $"{rule.Parameter.Name}（{scope}） {text}{value}";
    }
}

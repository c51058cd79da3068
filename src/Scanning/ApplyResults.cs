/*
 * Plain data holders for scan outcomes sent to the panel: type groups with their element ids,
 * per-element parameter details, distinct parameter values with counts, and colour-value groups.
 * The counts on ResultGroup and ColorValueGroup are computed from their Ids lists, so a count
 * always matches its ids. The lists are get-only properties that are filled by adding items. The
 * Truncated flags report that a result was cut short.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FilterLab.Core.Rules;
using FilterLab.Interop;


namespace FilterLab.Scanning;

internal sealed class ResultGroup
{
    public string Key { get; set; } = string.Empty;
    public long TypeId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public List<long> Ids { get; } = new();
    public int Count => Ids.Count;
}


internal sealed class ApplyResult
{
    /// <summary>
    /// Matched is a separate settable value, not computed from the groups' counts.
    /// </summary>
    public int Matched { get; set; }
    public List<ResultGroup> Groups { get; } = new();
}


internal sealed class ElementDetail
{
    public long Id { get; set; }
    public string LevelName { get; set; } = string.Empty;
    public List<ParameterDisplay> Values { get; set; } = new();
    public string MatchedRules { get; set; } = string.Empty;
}


internal sealed class ParameterDisplay
{
    public string Name { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string DisplayValue { get; set; } = string.Empty;
}


internal sealed class ExpandResult
{
    public int Total { get; set; }
    public bool Truncated { get; set; }
    public List<ElementDetail> Elements { get; } = new();
}


internal sealed class ValueCount
{
    public string Value { get; set; } = string.Empty;
    public int Count { get; set; }
}


internal sealed class ParameterValuesResult
{
    public int Distinct { get; set; }
    public List<ValueCount> Values { get; } = new();
}


/// <summary>
/// 一个唯一的颜色值及其包含的图元 Id 列表
/// </summary>
internal sealed class ColorValueGroup
{
    public string Value { get; set; } = string.Empty;
    public List<long> Ids { get; } = new();
    public int Count => Ids.Count;
}


/// <summary>
/// 按颜色参数值分组的结果
/// </summary>
internal sealed class ColorGroupsResult
{
    public int Distinct { get; set; }
    public List<ColorValueGroup> Groups { get; } = new();
    public bool Truncated { get; set; }
}

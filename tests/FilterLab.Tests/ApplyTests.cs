/*
 * Exercises ApplyEngine on a TestModel whose scan cache is built once in the constructor, before
 * any test deletes or retypes elements, so each assertion shows whether a result follows the live
 * document or the cache. xUnit builds a new instance for each test, so those changes don't carry
 * over between tests.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using FilterLab.Core.Model;
using FilterLab.Core.Rules;
using FilterLab.Interop;
using FilterLab.Scanning;
using Xunit;

namespace FilterLab.Tests;

public class ApplyTests
{
    // As the panel sends it: a 250–1000 wide type, or a fire rating of 乙级 by shared GUID.
    private const string PanelRuleSet = """
        {"groups":[
          {"rules":[{"parameter":{"name":"宽度","scope":"Type","storageKind":"Double"},"operator":"GreaterThan","value":"250"},
                    {"parameter":{"name":"宽度","scope":"Type","storageKind":"Double"},"operator":"LessThan","value":"1000 mm"}]},
          {"rules":[{"parameter":{"name":"防火","scope":"Instance","sharedGuid":"3f0a6f1e-2a55-4a53-9c1e-5d4c1f1b2a01"},"operator":"equals","value":"乙级"}]}]}
        """;

    private static readonly string[] Categories = { "墙", "门" };
    private readonly TestModel _model = new();
    private readonly ScanCache _cache;
    private readonly RuleSet _rules = JsonSerializer.Deserialize<RuleSet>(PanelRuleSet, JsonProtocol.Options)!;

    public ApplyTests() => _cache = _model.Scan(new List<string>()).Cache;

    [Fact]
    public void RunGroupsLiveMatchesByFamilyType()
    {
        // Walls[5] is deleted after the scan; by the assertions below, the wall group then holds
        // only Walls[1] and Walls[3], and the six matches are two walls and two doors of each door
        // type.
        using (var t = new Transaction(_model.Doc, "删除")) { t.Start(); _model.Doc.Delete(_model.Walls[5].Id); t.Commit(); }

        var result = ApplyEngine.Run(_model.Doc, _cache, Categories, _rules);

        Assert.Equal(6, result.Matched);
        // Traced through RuleEvaluator: 300 mm is above 250 and, by leading number, below "1000
        // mm", while 200 mm fails the first rule; 1200 doors fail the width group and can match
        // only through the 乙级 group. Groups are expected in text order, so 1200 comes before 900.
        Assert.Equal(new[] { "墙/基本墙/常规 - 300mm", "门/单扇门/1200 x 2100mm", "门/单扇门/900 x 2100mm" },
            result.Groups.Select(g => $"{g.Category}/{g.Family}/{g.TypeName}"));
        Assert.Equal(new[] { _model.Walls[1].Id.Value, _model.Walls[3].Id.Value }, result.Groups[0].Ids);
        Assert.Equal(new[] { _model.Doors[0].Id.Value, _model.Doors[2].Id.Value }, result.Groups[2].Ids);
        Assert.Empty(ApplyEngine.Run(_model.Doc, _cache, Array.Empty<string>(), _rules).Groups);

        // A door retyped since the scan lends its new width to no door still of the old type.
        _model.Doors[0].TypeId = _model.Door1200.Id;
        // Keeps only the "less than 1000 mm" rule: Doors[0] now reads 1200 from its new type and
        // drops out, while Doors[2] at 900 stays.
        var narrow = new RuleSet { Groups = { new RuleGroup { Rules = { _rules.Groups[0].Rules![1] } } } };
        Assert.Equal(new[] { _model.Doors[2].Id.Value }, ApplyEngine.Run(_model.Doc, _cache, new[] { "门" }, narrow).Groups.SelectMany(g => g.Ids));
    }

    [Fact]
    public void ExpandListsTheGroupsElementsWithRuleValuesAndMatchedRules()
    {
        // Groups[2] is the 900 x 2100mm door group, holding two doors.
        var key = ApplyEngine.Run(_model.Doc, _cache, Categories, _rules).Groups[2].Key;

        var result = ApplyEngine.Expand(_model.Doc, _cache, Categories, _rules, key);

        Assert.Equal((2, false), (result.Total, result.Truncated));
        var first = result.Elements[0];
        Assert.Equal("标高 1", first.LevelName);
        // The two 宽度 rules yield one value because EnumerateParameterRefs gives them the same key;
        // 甲级 fails the 乙级 rule, so only the first group's rules are listed, joined by "；".
        Assert.Equal(new[] { "宽度:Type:900 mm", "防火:Instance:甲级" }, first.Values.Select(v => $"{v.Name}:{v.Scope}:{v.DisplayValue}"));
        Assert.Equal("宽度（类型） 大于 250；宽度（类型） 小于 1000 mm", first.MatchedRules);
        Assert.EndsWith("；防火（实例） 等于 乙级", result.Elements[1].MatchedRules);
    }

    [Fact]
    public void ParameterValuesCountNonBlankValuesMostFrequentFirst()
    {
        var widths = ApplyEngine.GetParameterValues(_model.Doc, _cache, Categories, TestModel.Param("宽度", ParameterScope.Type));
        // Most frequent first; ties at 3 and at 2 are expected in text order, which puts 1200
        // before 900.
        Assert.Equal(new[] { "200 mm:3", "300 mm:3", "1200 mm:2", "900 mm:2" }, widths.Values.Select(v => $"{v.Value}:{v.Count}"));

        var notes = ApplyEngine.GetParameterValues(_model.Doc, _cache, new[] { "墙" }, TestModel.Param("注释", ParameterScope.Instance));
        // Blank notes are left out of this count, unlike GetColorGroups below, where the same
        // walls give a blank group of four.
        Assert.Equal(1, notes.Distinct);
        Assert.Equal("外墙", notes.Values.Single().Value);

        _model.Doors[0].TypeId = _model.Door1200.Id;
        var doors = ApplyEngine.GetParameterValues(_model.Doc, _cache, new[] { "门" }, TestModel.Param("宽度", ParameterScope.Type));
        // The retyped door counts under its current type, which raises 1200 mm from 2 to 3 and
        // leaves 900 mm with 1.
        Assert.Equal(new[] { "1200 mm:3", "900 mm:1" }, doors.Values.Select(v => $"{v.Value}:{v.Count}"));
    }

    [Fact]
    public void ColorGroupsKeepBlankValuesAsTheirOwnGroup()
    {
        var result = ApplyEngine.GetColorGroups(_model.Doc, _cache, new[] { "墙" }, TestModel.Param("注释", ParameterScope.Instance));

        Assert.Equal(2, result.Distinct);
        Assert.Equal(new[] { ":4", "外墙:2" }, result.Groups.Select(g => $"{g.Value}:{g.Count}"));
        Assert.Equal(new[] { _model.Walls[0].Id.Value, _model.Walls[1].Id.Value }, result.Groups[1].Ids);

        _model.Doors[0].TypeId = _model.Door1200.Id;
        var doors = ApplyEngine.GetColorGroups(_model.Doc, _cache, new[] { "门" }, TestModel.Param("宽度", ParameterScope.Type));
        Assert.Equal(new[] { "1200 mm:3", "900 mm:1" }, doors.Groups.Select(g => $"{g.Value}:{g.Count}"));
    }
}

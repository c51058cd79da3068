/*
 * Tests RuleEvaluator.Evaluate against one fixed door record. The record holds a type-scoped
 * width, an instance note padded with spaces, and a shared parameter found by GUID. A rule set
 * holds when any one of its groups holds, and a group holds only when all of its rules hold. Holds
 * wraps a single rule in a one-group set and reads Matched.
 */
using FilterLab.Core.Model;
using FilterLab.Core.Rules;
using Xunit;

namespace FilterLab.Tests;

public class RuleEvaluatorTests
{
    private static readonly ParameterRef Width = TestModel.Param("宽度", ParameterScope.Type);
    private static readonly ParameterRef Note = TestModel.Param("注释", ParameterScope.Instance);

    private static readonly ElementRecord Door = new()
    {
        Parameters =
        {
            new ParameterValue { Name = "宽度", Scope = ParameterScope.Type, DisplayValue = "3000 mm" },
            new ParameterValue { Name = "注释", Scope = ParameterScope.Instance, DisplayValue = "  Fire Door " },
            new ParameterValue { Name = "防火", Scope = ParameterScope.Instance, SharedGuid = TestModel.FireRatingGuid, DisplayValue = "甲级" },
        },
    };

    /// <summary>
    /// Each array passed in becomes one group, in order.
    /// </summary>
    private static RuleSet Set(params FilterRule[][] groups) =>
        new() { Groups = groups.Select(g => new RuleGroup { Rules = g.ToList() }).ToList() };

    private static FilterRule Rule(ParameterRef p, RuleOperator op, string value = "") => new() { Parameter = p, Operator = op, Value = value };

    private static bool Holds(FilterRule rule) => RuleEvaluator.Evaluate(Door, Set(new[] { rule })).Matched;

    [Fact]
    public void TextOperatorsCompareTrimmedIgnoringCase()
    {
        Assert.True(Holds(Rule(Note, RuleOperator.Equals, "fire door")));
        // " FIRE DOOR" equals the stored note once both are trimmed and case is ignored, so
        // NotEquals fails.
        Assert.False(Holds(Rule(Note, RuleOperator.NotEquals, " FIRE DOOR")));
        Assert.True(Holds(Rule(Note, RuleOperator.Contains, "DOOR")));
        Assert.False(Holds(Rule(Note, RuleOperator.NotContains, "fire")));
        Assert.True(Holds(Rule(Note, RuleOperator.IsNotEmpty)));
        Assert.False(Holds(Rule(Note, RuleOperator.IsEmpty)));
    }

    [Fact]
    public void NumbersAreReadFromTheLeadingDigitsOfBothSides()
    {
        Assert.True(Holds(Rule(Width, RuleOperator.GreaterThan, "2500")));
        // "3000.0 mm" reads as 3000, which is not greater than the stored 3000.
        Assert.False(Holds(Rule(Width, RuleOperator.GreaterThan, "3000.0 mm")));
        Assert.True(Holds(Rule(Width, RuleOperator.LessThan, "3000.5")));
        Assert.True(Holds(Rule(Width, RuleOperator.Equals, "3000")));
        // "3000.00" compares as the number 3000, so NotEquals fails even though the text differs.
        Assert.False(Holds(Rule(Width, RuleOperator.NotEquals, "3000.00")));
        // Without a number on either side, greater / less never hold.
        Assert.False(Holds(Rule(Width, RuleOperator.GreaterThan, "abc")));
        // The note "Fire Door" has no leading digits, so the comparison fails instead of throwing.
        Assert.False(Holds(Rule(Note, RuleOperator.LessThan, "100")));
    }

    [Fact]
    public void MissingParameterReadsAsEmptyAndScopeMustMatch()
    {
        // The first parameter is absent from the record. The second exists only with Type scope,
        // so a reference with Instance scope finds nothing and reads as empty.
        Assert.True(Holds(Rule(TestModel.Param("标高", ParameterScope.Instance), RuleOperator.IsEmpty)));
        Assert.True(Holds(Rule(TestModel.Param("宽度", ParameterScope.Instance), RuleOperator.IsEmpty)));
    }

    [Fact]
    public void SharedReferencesMatchByGuidNotName()
    {
        // The reference's name differs from the record's, and its GUID is upper case, yet it still
        // finds the parameter. So the GUID comparison ignores case.
        Assert.True(Holds(Rule(TestModel.Param("改名后", ParameterScope.Instance, TestModel.FireRatingGuid.ToUpperInvariant()), RuleOperator.Equals, "甲级")));
        // The name matches but the GUID does not, so the parameter is not found.
        Assert.True(Holds(Rule(TestModel.Param("防火", ParameterScope.Instance, Guid.NewGuid().ToString()), RuleOperator.IsEmpty)));
    }

    [Fact]
    public void EmptyRuleSetMatchesEverythingWithNoMatchesListed()
    {
        // Both a group whose rule list is null and a group with no rules are tolerated.
        var result = RuleEvaluator.Evaluate(Door, new RuleSet { Groups = { new RuleGroup { Rules = null }, new RuleGroup() } });
        Assert.True(result.Matched);
        Assert.Empty(result.Matches);
    }

    [Fact]
    public void OneHoldingGroupIsEnoughButAllItsRulesMustHold()
    {
        var wide = Rule(Width, RuleOperator.GreaterThan, "200");
        var fire = Rule(Note, RuleOperator.Contains, "fire");
        var wood = Rule(Note, RuleOperator.Contains, "wood");

        // Group 1 fails on "wood". Groups 2 and 3 hold. Matches lists only the rules of holding
        // groups, so "fire" appears twice and the width rule from group 1 does not appear.
        var result = RuleEvaluator.Evaluate(Door, Set(new[] { wide, wood }, new[] { wide, fire }, new[] { fire }));
        Assert.True(result.Matched);
        Assert.Equal(new[] { "宽度（类型） 大于 200", "注释（实例） 包含 fire", "注释（实例） 包含 fire" },
            result.Matches.Select(m => m.Description));

        Assert.False(RuleEvaluator.Evaluate(Door, Set(new[] { wide, wood })).Matched);
    }
}

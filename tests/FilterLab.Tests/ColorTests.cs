/*
 * Tests ColorSession, which paints override graphics on elements in the active view and on Clear
 * puts back the overrides they had before. ColorSession's session state is static, so it outlives
 * each test. Dispose clears that state after every test, so no test starts with a session left
 * over from another. The tests cover single-colour and grouped colouring, exact restoring of
 * earlier overrides, and a change of active view between two Apply calls.
 */
using Autodesk.Revit.DB;
using FilterLab.Actions;
using Xunit;

namespace FilterLab.Tests;

public class ColorTests : IDisposable
{
    private readonly TestModel _model = new();

    /// <summary>
    /// Without this, a test that fails before its own Clear would leave HasSession true for the
    /// next test.
    /// </summary>
    public void Dispose() => ColorSession.Clear(_model.App);

    private OverrideGraphicSettings Overrides(int wall) => _model.View.GetElementOverrides(_model.Walls[wall].Id);

    [Fact]
    public void ApplyPaintsSolidFillInTheActiveViewAndClearRestoresTheOriginal()
    {
        // Wall 0 gets its own override first, so the test can check that Clear restores this very
        // object (Assert.Same) and not just an equal one.
        var original = new OverrideGraphicSettings().SetProjectionLineColor(new Color(1, 2, 3));
        using (var t = new Transaction(_model.Doc, "原有覆盖")) { t.Start(); _model.View.SetElementOverrides(_model.Walls[0].Id, original); t.Commit(); }
        // Id 99999 matches no element, and the expected count of 2 shows that unresolved ids are
        // neither painted nor counted.
        var ids = new[] { _model.Walls[0].Id.Value, _model.Walls[1].Id.Value, 99999 };

        var count = ColorSession.Apply(_model.App, ids, new Color(0, 128, 255), out var viewName);

        Assert.Equal((2, "一层平面"), (count, viewName));
        Assert.True(ColorSession.HasSession);
        var painted = Overrides(1);
        Assert.Equal((byte)128, painted.SurfaceForegroundPatternColor!.Green);
        Assert.Equal("实体填充", _model.Doc.GetElement(painted.SurfaceForegroundPatternId)!.Name);

        // Clear returns the number of elements it restored. Wall 1 had no earlier override, so it
        // goes back to settings with no line colour.
        Assert.Equal(2, ColorSession.Clear(_model.App));
        Assert.Same(original, Overrides(0));
        Assert.Null(Overrides(1).ProjectionLineColor);
        Assert.False(ColorSession.HasSession);
    }

    [Fact]
    public void ApplyGroupsGivesEachElementTheColourOfTheFirstGroupListingIt()
    {
        var red = new ColorGroupRequest { Color = new Color(255, 0, 0) };
        // Wall 1 is listed by both groups. The expected red channels 255, 255, 0 show that it
        // keeps red from the first group, while count 3 counts distinct elements.
        red.Ids.AddRange(new[] { _model.Walls[0].Id.Value, _model.Walls[1].Id.Value });
        var blue = new ColorGroupRequest { Color = new Color(0, 0, 255) };
        blue.Ids.AddRange(new[] { _model.Walls[1].Id.Value, _model.Walls[2].Id.Value });

        var count = ColorSession.ApplyGroups(_model.App, new[] { red, blue }, out _);

        Assert.Equal(3, count);
        Assert.Equal(new byte[] { 255, 255, 0 }, new[] { 0, 1, 2 }.Select(i => Overrides(i).ProjectionLineColor!.Red));
    }

    [Fact]
    public void ColouringAnotherViewFirstRestoresTheLastOne()
    {
        // The first session colours wall 0 in the first view. Making another view active before
        // the second Apply shows that the earlier view is restored first.
        ColorSession.Apply(_model.App, new[] { _model.Walls[0].Id.Value }, new Color(255, 0, 0), out _);
        var other = new View { Name = "二层平面" };
        _model.Doc.Add(other);
        _model.Doc.ActiveView = other;

        ColorSession.Apply(_model.App, new[] { _model.Walls[1].Id.Value }, new Color(0, 0, 255), out var viewName);

        Assert.Equal("二层平面", viewName);
        Assert.Null(Overrides(0).ProjectionLineColor);
        Assert.NotNull(other.GetElementOverrides(_model.Walls[1].Id).ProjectionLineColor);
    }
}

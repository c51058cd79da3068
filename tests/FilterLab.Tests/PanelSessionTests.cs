/*
 * Drives PanelSession through JSON messages the way a panel would. HandleInbound takes the raw
 * text and a reply callback. Work that needs the document is only queued, and
 * ExternalEvent.RunPending then runs it against the model's app, so Send gathers replies only
 * after both steps. Ping is the exception and is answered at once. Saved settings and profiles go
 * to the app data folder that TestModel redirects for the whole run, so they stay visible across
 * tests.
 */
using System.Text.Json;
using Autodesk.Revit.UI;
using FilterLab.Core.Profiles;
using FilterLab.Storage;
using Xunit;

namespace FilterLab.Tests;

public class PanelSessionTests
{
    private readonly TestModel _model = new();

    /// <summary>Posts a panel message, lets the stand-in run the raised external event, and returns the replies.</summary>
    private List<JsonElement> Send(string json)
    {
        var replies = new List<string>();
        PanelSession.HandleInbound(json, replies.Add);
        // Skipping this call would leave every reply that needs the document unsent, and Send
        // would return only the immediate ones.
        ExternalEvent.RunPending(_model.App);
        return replies.Select(r => JsonDocument.Parse(r).RootElement).ToList();
    }

    /// <summary>
    /// Assert.Single fails if a message yields no reply or more than one, so every caller also
    /// checks that exactly one reply was sent.
    /// </summary>
    private JsonElement Single(string json) => Assert.Single(Send(json));

    private static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public void PingIsAnsweredAtOnceWithTheVersion()
    {
        var replies = new List<string>();
        // RunPending is never called here, so the pong must come straight from HandleInbound.
        PanelSession.HandleInbound("""{"action":"ping"}""", replies.Add);
        var pong = JsonDocument.Parse(Assert.Single(replies)).RootElement;
        Assert.Equal(("pong", "FilterLab", FilterLab.Core.CoreInfo.Version), (Text(pong, "type"), Text(pong, "product"), Text(pong, "version")));
    }

    [Theory]
    [InlineData("{not json", "protocol")]
    [InlineData("""{"payload":{}}""", "protocol")]
    [InlineData("null", "protocol")]
    [InlineData("""{"action":"explode"}""", "explode")]
    public void BadMessagesGetAnErrorNamingTheAction(string json, string action)
    {
        var error = Single(json);
        Assert.Equal(("error", action), (Text(error, "type"), Text(error, "action")));
    }

    [Fact]
    public void GetContextReportsTheActiveDocumentAgainstTheBoundOne()
    {
        var context = Single("""{"action":"getContext"}""");
        // The model's document has a title, but no window has bound a document, so bound comes
        // back false.
        Assert.Equal(("context", "办公楼", false), (Text(context, "type"), Text(context, "activeDoc"), context.GetProperty("bound").GetBoolean()));
    }

    [Fact]
    public void SavedSettingsMergeAndKeepTheWindowPlacement()
    {
        // The stored window placement is written directly, and the saveSettings message below
        // carries no window. The width of 820 read back at the end shows that saving merges into
        // the stored settings rather than replacing them.
        ProfileStore.SaveSettings(new AppSettings { Window = new WindowPlacement { Width = 820, Height = 640, Left = 10, Top = 20 } });

        var saved = Single("""
            {"action":"saveSettings","payload":{"settings":{"scanScope":"ActiveView","categories":["门"],
             "ruleSet":{"groups":[{"rules":[{"parameter":{"name":"宽度","scope":"Type"},"operator":"IsNotEmpty","value":""}]}]},
             "visualization":{"color":"#00FF00","colorBy":{"name":"注释","scope":"Instance"}}}}}
            """);
        Assert.Equal("settingsSaved", Text(saved, "type"));

        var settings = Single("""{"action":"getSettings"}""").GetProperty("settings");
        Assert.Equal("ActiveView", Text(settings, "scanScope"));
        Assert.Equal("门", settings.GetProperty("categories")[0].GetString());
        Assert.Equal("IsNotEmpty", Text(settings.GetProperty("ruleSet").GetProperty("groups")[0].GetProperty("rules")[0], "operator"));
        Assert.Equal("注释", Text(settings.GetProperty("visualization").GetProperty("colorBy"), "name"));
        Assert.Equal(820, settings.GetProperty("window").GetProperty("width").GetDouble());

        // A saveSettings payload with no settings object is answered with an error.
        Assert.Equal("error", Text(Single("""{"action":"saveSettings","payload":{}}"""), "type"));
    }

    [Fact]
    public void ProfilesAreSavedListedLoadedAndDeleted()
    {
        var saved = Single("""
            {"action":"saveProfile","payload":{"name":"宽门 / 一层","description":"宽度大于 1000",
             "profile":{"name":"旧名","categories":["门"],"ruleSet":{"groups":[{"rules":[{"parameter":{"name":"宽度","scope":"Type"},"operator":"GreaterThan","value":"1000"}]}]},
                        "visualization":{"color":"#112233"}}}}
            """);
        // The "/" in the profile name becomes "_" in the file name, while the reply keeps the name
        // as given. The name inside the profile body is not the one returned.
        Assert.Equal(("profileSaved", "宽门 _ 一层", "宽门 / 一层"), (Text(saved, "type"), Text(saved, "fileName"), Text(saved, "name")));

        var listed = Single("""{"action":"listProfiles"}""").GetProperty("profiles").EnumerateArray()
            .Single(p => Text(p, "fileName") == "宽门 _ 一层");
        Assert.Equal(("宽门 / 一层", "宽度大于 1000"), (Text(listed, "name"), Text(listed, "description")));

        var loaded = Single("""{"action":"loadProfile","payload":{"fileName":"宽门 _ 一层"}}""");
        Assert.Equal("profileLoaded", Text(loaded, "type"));
        var profile = loaded.GetProperty("profile");
        Assert.Equal("#112233", Text(profile.GetProperty("visualization"), "color"));
        Assert.Equal("1000", Text(profile.GetProperty("ruleSet").GetProperty("groups")[0].GetProperty("rules")[0], "value"));

        var deleted = Single("""{"action":"deleteProfile","payload":{"fileName":"宽门 _ 一层"}}""");
        Assert.Equal("profileDeleted", Text(deleted, "type"));
        // The deleteProfile reply carries the updated profile list, so the panel needs no separate
        // listProfiles call.
        Assert.DoesNotContain(deleted.GetProperty("profiles").EnumerateArray(), p => Text(p, "fileName") == "宽门 _ 一层");
        // Once the file is gone, loading it and deleting it again both give errors.
        Assert.Equal("error", Text(Single("""{"action":"loadProfile","payload":{"fileName":"宽门 _ 一层"}}"""), "type"));
        Assert.Equal("error", Text(Single("""{"action":"deleteProfile","payload":{"fileName":"宽门 _ 一层"}}"""), "type"));
        // A long name cut at 80 characters just before a space still loads by the file name it was saved under.
        var longName = new string('门', 79) + " 防火检查";
        // An empty profile object is accepted. The file name comes from the reply, because the
        // long name is shortened on save.
        var fileName = Text(Single(JsonSerializer.Serialize(new { action = "saveProfile", payload = new { name = longName, profile = new { } } })), "fileName");
        Assert.Equal("profileLoaded", Text(Single(JsonSerializer.Serialize(new { action = "loadProfile", payload = new { fileName } })), "type"));
    }

    [Fact]
    public void SelectAndColourGroupsActOnlyOnTheBoundDocument()
    {
        var w = _model.Walls.Select(e => e.Id.Value).ToArray();
        // The ids mix a number, a numeric string, a duplicate and a non-number. The expected count
        // of 2 and the selection order show that strings are parsed, duplicates are dropped, "x"
        // is ignored and first-seen order is kept.
        var select = $$$"""{"action":"select","payload":{"ids":[{{{w[0]}}},"{{{w[1]}}}",{{{w[0]}}},"x"]}}""";
        // The document's title does not match the empty bound title, so nothing is selected.
        Assert.Equal("documentMismatch", Text(Single(select), "type"));

        // No window opens here, so the bound title stays empty and an untitled document is the bound one.
        _model.Doc.Title = string.Empty;
        Assert.Equal(2, Single(select).GetProperty("count").GetInt32());
        Assert.Equal(new[] { w[0], w[1] }, _model.App.ActiveUIDocument!.Selection.GetElementIds().Select(id => id.Value));

        // The groups are an orange colour, a colour that cannot be parsed, and an empty group.
        // Walls 0 and 1 take orange, whose green is 0x80 = 128, because the first listing wins.
        // Wall 2 is still painted by the unparsable group, with a colour whose green is 72, and
        // the empty group adds nothing, which gives the count of 3.
        var colored = Single($$$"""
            {"action":"colorGroups","payload":{"groups":[{"color":"#FF8000","ids":[{{{w[0]}}},"{{{w[1]}}}"]},
             {"color":"坏","ids":[{{{w[1]}}},{{{w[2]}}}]},{"color":"#000000","ids":[]}]}}
            """);
        Assert.Equal(("actionDone", "color", 3), (Text(colored, "type"), Text(colored, "action"), colored.GetProperty("count").GetInt32()));
        Assert.Equal(new byte[] { 128, 128, 72 }, w.Take(3).Select(id => _model.View.GetElementOverrides(new(id)).ProjectionLineColor!.Green));

        // clearColors restores all three painted walls. Wall 2 had no earlier override, so its
        // line colour is null again.
        Assert.Equal(3, Single("""{"action":"clearColors"}""").GetProperty("count").GetInt32());
        Assert.Null(_model.View.GetElementOverrides(new(w[2])).ProjectionLineColor);
    }
}

/*
 * Checks App, Command and Diag against the stub Revit API: startup writes the bundled example
 * profile only on a first run, a command with no open document fails with a message, and a logged
 * exception lists its whole chain.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilterLab.Storage;
using Xunit;

namespace FilterLab.Tests;

public class AppTests
{
    [Fact]
    public void StartupSeedsTheBundledExampleProfileOnlyOnce()
    {
        // With no profiles directory, the first OnStartup below counts as a first run and must
        // write the example.
        if (Directory.Exists(ProfileStore.ProfilesDir)) Directory.Delete(ProfileStore.ProfilesDir, recursive: true);
        var app = new App();

        Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication(new ControlledApplication())));
        var example = ProfileStore.LoadProfile("防火门检查");
        Assert.Equal("门", Assert.Single(example!.Categories));
        Assert.Equal(2, example.RuleSet.Groups.Count);

        // After the example is deleted, a second startup must not write it again.
        Assert.True(ProfileStore.DeleteProfile("防火门检查"));
        app.OnStartup(new UIControlledApplication(new ControlledApplication()));
        Assert.Null(ProfileStore.LoadProfile("防火门检查"));
    }

    [Fact]
    public void CommandWithNoActiveDocumentFailsWithAMessage()
    {
        var message = string.Empty;
        var result = new Command().Execute(new ExternalCommandData(new UIApplication(new Application())), ref message, new ElementSet());

        Assert.Equal(Result.Failed, result);
        Assert.Equal("当前没有打开的文档，请先打开一个项目或族。", message);
    }

    [Fact]
    public void DiagLogsTheExceptionChainWithTheOuterStackTraceOnly()
    {
        try { throw new InvalidOperationException("外层", new ArgumentException("内层")); }
        catch (Exception ex) { Diag.WriteException("测试失败", ex); }

        var log = File.ReadAllText(Diag.LogPath);
        Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FilterLab", "logs"), Diag.LogPath);
        Assert.Contains("测试失败", log);
        Assert.Contains("[0] System.InvalidOperationException", log);
        // ReplaceLineEndings lets this check hold on Windows too; the inner exception's message
        // sits on the next line, indented six spaces.
        Assert.Contains("[1] System.ArgumentException\n      Message: 内层", log.ReplaceLineEndings("\n"));
        // The inner exception was never thrown and so has no stack trace, so exactly one
        // "StackTrace:" label, the outer one's, may appear.
        Assert.Single(log.Split("StackTrace:").Skip(1));
    }
}

/*
 * PanelRequest bundles an action, its raw payload and a reply callback. PanelEventHandler is the
 * external event handler whose Execute, run by Revit in API context, hands all work to
 * PanelSession.Execute.
 */
using System.Text.Json;
using Autodesk.Revit.UI;
using FilterLab.Actions;
using FilterLab.Core.Profiles;
using FilterLab.Core.Rules;
using FilterLab.Scanning;
using FilterLab.Storage;

namespace FilterLab.Interop;

/// <summary>
/// 面板发往 Revit API 上下文执行的一次请求，附带回复回调。
/// </summary>
internal sealed class PanelRequest
{
    public PanelRequest(string action, JsonElement? payload, System.Action<string> reply)
    {
        Action = action;
        Payload = payload;
        Reply = reply;
    }

    public string Action { get; }
    public JsonElement? Payload { get; }
    public System.Action<string> Reply { get; }
}

internal sealed class PanelEventHandler : IExternalEventHandler
{
    public void Execute(UIApplication app) => PanelSession.Execute(app);

    public string GetName() => "FilterLab.Panel";
}

/*
 * Defines the wire format between the host and the web panel. Inbound requests are read into
 * InboundMessage. Every outbound message is an anonymous object passed through
 * JsonProtocol.Serialize with one shared options instance. Each message carries a type string
 * naming its kind, and ActionDone and ColorDone share the actionDone type, differing in their
 * fields. Builders project domain results into flat shapes with enums as strings. Settings and
 * profile objects are the exception and are serialized as they are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using FilterLab.Core.Model;
using FilterLab.Core.Profiles;
using FilterLab.Core.Rules;
using FilterLab.Scanning;
using FilterLab.Storage;

namespace FilterLab.Interop;

/// <summary>
/// Target for a deserialized request. Payload stays a raw JsonElement so each action can parse it
/// into its own shape later, and it stays null when the field is missing.
/// </summary>
internal sealed class InboundMessage
{
    public string? Action { get; set; }
    public JsonElement? Payload { get; set; }
}

internal static class JsonProtocol
{
    /// <summary>
    /// Created once and reused. The same options read inbound names case-insensitively and write
    /// outbound names in camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        // Writes enums by name. This matters where an enum is passed without ToString, such as the
        // value scope in GroupElements, and inside the settings and profile objects.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// The argument is typed object, so System.Text.Json serializes by the runtime type and writes
    /// every property of the anonymous object.
    /// </summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);
}

internal static class Messages
{
    public static string Pong(string product, string version) =>
        JsonProtocol.Serialize(new { type = "pong", product, version });

    public static string Error(string action, string message) =>
        JsonProtocol.Serialize(new { type = "error", action, message });

    public static string ScanStarted(int total) =>
        JsonProtocol.Serialize(new { type = "scanStarted", total });

    public static string ScanProgress(int done, int total) =>
        JsonProtocol.Serialize(new { type = "scanProgress", done, total });

    public static string ScanCancelled() => JsonProtocol.Serialize(new { type = "scanCancelled" });

    public static string ScanDone(ScanCache cache)
    {
        // Sorted by count descending, with ties broken by name ignoring case: {Walls:5, doors:5,
        // Floors:9} gives Floors, doors, Walls.
        var categories = cache.CategoryCounts
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new { name = kv.Key, count = kv.Value }).ToList();
        var parameters = cache.Parameters.Select(p => new
        {
            name = p.Name,
            scope = p.Scope.ToString(),
            storageKind = p.StorageKind.ToString(),
            sharedGuid = p.SharedGuid,
            isShared = p.IsShared,
            count = p.ElementCount,
        }).ToList();
        return JsonProtocol.Serialize(new
        {
            type = "scanDone",
            scan = new
            {
                docTitle = cache.DocTitle,
                scope = cache.Scope.ToString(),
                scannedAt = cache.ScannedAt.ToString("o"),
                total = cache.Elements.Count,
                candidates = cache.TotalCandidates,
                skipped = cache.Skipped,
                categories,
                parameters,
            },
        });
    }

    public static string RulesResult(ApplyResult result, long elapsedMs)
    {
        // Each group carries its complete id list, and no count limit is applied here.
        var groups = result.Groups.Select(g => new
        {
            key = g.Key,
            category = g.Category,
            family = g.Family,
            typeName = g.TypeName,
            typeId = g.TypeId,
            count = g.Count,
            ids = g.Ids,
        }).ToList();
        return JsonProtocol.Serialize(new
        {
            type = "rulesResult",
            result = new { matched = result.Matched, elapsedMs, groups },
        });
    }

    public static string GroupElements(string key, ExpandResult result)
    {
        // Only the elements held in result.Elements are sent. The total and truncated values are
        // passed through from the result unchanged.
        var elements = result.Elements.Select(e => new
        {
            id = e.Id,
            level = e.LevelName,
            values = e.Values.Select(v => new { name = v.Name, scope = v.Scope, display = v.DisplayValue }).ToList(),
            matchedRules = e.MatchedRules,
        }).ToList();
        return JsonProtocol.Serialize(new
        {
            type = "groupElements",
            key,
            total = result.Total,
            truncated = result.Truncated,
            elements,
        });
    }

    /// <summary>参数取值分布结果。</summary>
    public static string ParameterValues(ParameterRef reference, ParameterValuesResult result)
    {
        var values = result.Values.Select(v => new { value = v.Value, count = v.Count }).ToList();
        return JsonProtocol.Serialize(new
        {
            type = "parameterValues",
            parameter = new
            {
                name = reference.Name,
                scope = reference.Scope.ToString(),
                sharedGuid = reference.SharedGuid,
            },
            distinct = result.Distinct,
            values,
        });
    }

    public static string ActionDone(string action, int count) =>
        JsonProtocol.Serialize(new { type = "actionDone", action, count });

    /// <summary>
    /// Uses the same actionDone type as ActionDone, with action fixed to color, and adds the name
    /// of the view that was colored.
    /// </summary>
    public static string ColorDone(int count, string view) =>
        JsonProtocol.Serialize(new { type = "actionDone", action = "color", count, view });

    public static string ExportDone(bool saved, string path, int count) =>
        JsonProtocol.Serialize(new { type = "exportDone", saved, path, count });

    public static string Context(string boundDoc, string activeDoc, bool bound) =>
        JsonProtocol.Serialize(new { type = "context", boundDoc, activeDoc, bound });

    public static string DocumentMismatch(string boundDoc, string activeDoc) =>
        JsonProtocol.Serialize(new { type = "documentMismatch", boundDoc, activeDoc });

    /// <summary>模型被改动：用户应重新扫描。</summary>
    public static string ModelChanged() => JsonProtocol.Serialize(new { type = "modelChanged" });

    /// <summary>绑定的文档被关闭。</summary>
    public static string BoundDocumentClosed(string doc) =>
        JsonProtocol.Serialize(new { type = "boundDocumentClosed", doc });

    /// <summary>全局设置。</summary>
    public static string Settings(AppSettings settings) =>
        JsonProtocol.Serialize(new { type = "settings", settings });

    public static string SettingsSaved() => JsonProtocol.Serialize(new { type = "settingsSaved" });

    /// <summary>配置方案目录。</summary>
    public static string Profiles(IReadOnlyList<ProfileInfo> profiles) =>
        JsonProtocol.Serialize(new { type = "profiles", profiles = ProfileList(profiles) });

    public static string ProfileSaved(string fileName, string name, IReadOnlyList<ProfileInfo> profiles) =>
        JsonProtocol.Serialize(new { type = "profileSaved", fileName, name, profiles = ProfileList(profiles) });

    /// <summary>
    /// The profile goes out whole, unlike the profile list, which is reduced to four fields.
    /// </summary>
    public static string ProfileLoaded(string fileName, FilterLabProfile profile) =>
        JsonProtocol.Serialize(new { type = "profileLoaded", fileName, profile });

    public static string ProfileDeleted(string fileName, IReadOnlyList<ProfileInfo> profiles) =>
        JsonProtocol.Serialize(new { type = "profileDeleted", fileName, profiles = ProfileList(profiles) });

    public static string ProfileImported(string name, string error, IReadOnlyList<ProfileInfo> profiles) =>
        JsonProtocol.Serialize(new { type = "profileImported", name, error, profiles = ProfileList(profiles) });

    public static string ProfileExported(bool saved, string path, string error) =>
        JsonProtocol.Serialize(new { type = "profileExported", saved, path, error });

    /// <summary>对比着色用的分组结果。</summary>
    public static string ColorGroups(ParameterRef reference, ColorGroupsResult result)
    {
        var groups = result.Groups.Select(g => new { value = g.Value, count = g.Count, ids = g.Ids }).ToList();
        return JsonProtocol.Serialize(new
        {
            type = "colorGroups",
            parameter = new
            {
                name = reference.Name,
                scope = reference.Scope.ToString(),
                storageKind = reference.StorageKind.ToString(),
                sharedGuid = reference.SharedGuid,
            },
            distinct = result.Distinct,
            truncated = result.Truncated,
            groups,
        });
    }

    /// <summary>
    /// Each entry is cast to object so an anonymous type can be returned in a List. The serializer
    /// still writes each one by its runtime type.
    /// </summary>
    private static List<object> ProfileList(IReadOnlyList<ProfileInfo> profiles) =>
        profiles.Select(p => (object)new
        {
            fileName = p.FileName,
            name = p.Name,
            description = p.Description,
            updatedAt = p.UpdatedAt.ToString("o"),
        }).ToList();
}

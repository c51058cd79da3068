/*
 * Describes one parameter seen during a scan: its name, scope, storage kind, optional shared GUID
 * and occurrence count, plus the key the catalog uses to merge sightings.
 */
using FilterLab.Core.Model;

namespace FilterLab.Scanning;

internal sealed class ParameterCatalogEntry
{
    public string Name { get; set; } = string.Empty;

    public ParameterScope Scope { get; set; }

    public ParameterStorageKind StorageKind { get; set; }

    /// <summary>GUID string for shared parameters; null otherwise.</summary>
    public string? SharedGuid { get; set; }

    /// <summary>True when <see cref="SharedGuid"/> is set.</summary>
    public bool IsShared => !string.IsNullOrEmpty(SharedGuid);

    /// <summary>
    /// Raised once for each parameter occurrence met while elements are added, including type
    /// parameters counted per instance.
    /// </summary>
    public int ElementCount { get; set; }

    /// <summary>
    /// Catalog key: shared parameters are keyed by GUID (names may collide),
    /// everything else by <c>scope|name</c>.
    /// </summary>
    public static string MakeKey(ParameterScope scope, string name, string? sharedGuid) =>
        string.IsNullOrEmpty(sharedGuid) ? $"{scope}|{name}" : $"{scope}|guid:{sharedGuid}";
}

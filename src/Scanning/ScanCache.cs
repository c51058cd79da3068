/*
 * Holds everything one scan produces, which the apply engine later reads without rescanning the
 * document.
 */
using FilterLab.Core.Model;

namespace FilterLab.Scanning;

/// <summary>
/// Output of a scan: cross-category element records, per-category counts
/// and a parameter catalog.
/// </summary>
internal sealed class ScanCache
{
    public string DocTitle { get; set; } = string.Empty;

    public string DocPath { get; set; } = string.Empty;

    public ScanScope Scope { get; set; }

    public DateTime ScannedAt { get; set; }

    public int TotalCandidates { get; set; }

    public int Skipped { get; set; }

    public List<ElementRecord> Elements { get; } = new();

    public Dictionary<string, int> CategoryCounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<ParameterCatalogEntry> Parameters { get; } = new();

    /// <summary>
    /// The working map used while scanning, with keys compared ignoring case. Parameters stays
    /// empty until the scan job copies this map into it in sorted order at completion.
    /// </summary>
    internal Dictionary<string, ParameterCatalogEntry> ParameterIndex { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/*
 * Summary row for one saved profile, as returned by ProfileStore.ListProfiles.
 */
namespace FilterLab.Storage;

internal sealed class ProfileInfo
{
    public string FileName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

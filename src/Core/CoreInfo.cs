/*
 * Product facts shared by the host and the panel.
 */
namespace FilterLab.Core;

public static class CoreInfo
{
    /// <summary>Sent in the pong reply.</summary>
    public const string Version = "1.0.0";
}

namespace LineageStatusMonitor;

/// <summary>
/// One release as described by the remote manifest or the local updates/direct-latest.json; both
/// use camelCase keys, and only the remote one carries downloadUrl.
/// </summary>
public sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    /// <summary>
    /// Hex SHA-256 of the package zip; DirectUpdater.PackageMetadataValid checks its form.
    /// </summary>
    public string? Sha256 { get; set; }
    /// <summary>
    /// Package size in bytes.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Bare zip file name inside the updates folder (local manifests only).
    /// </summary>
    public string PackageFile { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>
    /// True for a package already placed in the updates folder; it is never downloaded. Never read
    /// from a remote manifest.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLocal { get; set; }
    public string DownloadUrl { get; set; } = "";
}

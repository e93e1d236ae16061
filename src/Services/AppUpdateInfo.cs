/*
 * Plain data holder that ServerApi.GetUpdateInfoAsync fills from the /api/update/latest JSON
 * reply, matching names case-insensitively.
 */
namespace PrileZo.Services;

public sealed class AppUpdateInfo
{
    public bool Required { get; set; }
    /// <summary>
    /// Stays null when the reply omits it; the strings below default to "" instead.
    /// </summary>
    public string? Sha256 { get; set; }
    public long? SizeBytes { get; set; }
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Message { get; set; } = "";
}

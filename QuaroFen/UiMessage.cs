namespace QuaroFen;

/// <summary>
/// One message to the page; MainWindow sends it as camelCase JSON.
/// </summary>
public sealed class UiMessage
{
    public string Type { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool PlayEnabled { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool InstallRequired { get; set; }
    public bool InstallResume { get; set; }
    public bool Busy { get; set; }
    public string ServerMode { get; set; } = "";
    /// <summary>
    /// Nullable, so an unknown count goes to the page as null rather than 0.
    /// </summary>
    public int? PlayersOnline { get; set; }
    public string Version { get; set; } = "";
    public string ClientRoot { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string RegisterUrl { get; set; } = "";
    public string DiscordUrl { get; set; } = "";
    public string ForumUrl { get; set; } = "";
    public string ErrorCode { get; set; } = "";
    public long PackageBytes { get; set; }
    public long UncompressedBytes { get; set; }
    public long RequiredDiskBytes { get; set; }
    public long AvailableDiskBytes { get; set; }
    public string CurrentFile { get; set; } = "";
    public int FilesTotal { get; set; }
    public int CurrentIndex { get; set; }
    public int FilesRemaining { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public double BytesPerSecond { get; set; }
    /// <summary>
    /// Nullable, so an unknown percentage is sent as null, which the page can tell apart from 0.
    /// </summary>
    public double? Percent { get; set; }
}

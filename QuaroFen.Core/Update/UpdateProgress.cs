namespace QuaroFen.Core.Update;

public sealed class UpdateProgress
{
    public string Status { get; set; } = "";

    public string CurrentFile { get; set; } = "";

    public int CurrentIndex { get; set; }

    public int TotalFiles { get; set; }

    public long BytesDone { get; set; }

    public long BytesTotal { get; set; }

    public double BytesPerSecond { get; set; }
}

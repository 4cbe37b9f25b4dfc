namespace Argus.Node.Storage;

/// <summary>
/// Picks are keyed by content hash, so one pick covers every path holding identical bytes.
/// </summary>
public interface IPickRepository
{
    /// <summary>Sets or clears the pick flag for one file by its content hash (idempotent).</summary>
    void SetPick(string sha256, bool picked, DateTime nowUtc);

    /// <summary>How many files are currently picked.</summary>
    int Count();

    /// <summary>
    /// One picked file per hash — paths of present records only, oldest path first, so the result
    /// is deterministic when one content exists in several folders.
    /// </summary>
    IReadOnlyList<PickedFile> GetPickedFiles();
}

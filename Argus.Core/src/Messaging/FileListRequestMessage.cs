namespace Argus.Core.Messaging;

/// <summary>A pane asks "show me what you have", and says how much of the answer it can take in one
/// go: the list can hold twenty thousand rows, so it is asked for a page at a time.</summary>
/// <param name="Skip">How many files to leave out.</param>
/// <param name="Take">How many files to return.</param>
/// <param name="GroupByFolder">Keeps the files of each folder together in the listing.</param>
public sealed record FileListRequestMessage(
    Guid NodeId,
    int Skip,
    int Take,
    bool IncludeRaw = false,
    bool GroupByFolder = false,
    GallerySort Sort = GallerySort.DateDescending,
    bool OnlyPicks = false,
    IReadOnlyList<string>? Tags = null);

/*
 * Shared message contracts: string channel names, node and sort enums, and thumbnail request and
 * response records in which a request names a node and a set of content hashes and a response
 * returns encoded images for that node.
 */
namespace Argus.Core.Messaging;

/// <summary>
/// Names are grouped by prefix: argus/nodes for status, scan and thumbnail events, argus/query for
/// lookups and argus/command for actions; both sides must use identical strings.
/// </summary>
public static class ArgusExchanges
{
    public const string NodeStatus = "argus/nodes/status";
    public const string ScanProgress = "argus/nodes/scan/progress";
    public const string ScanCompleted = "argus/nodes/scan/completed";
    public const string Thumbnail = "argus/nodes/thumbnail";
    public const string FileListQuery = "argus/query/files";
    public const string PreviewQuery = "argus/query/preview";
    public const string ThumbnailQuery = "argus/query/thumbnails";
    public const string PickCommand = "argus/command/pick";
    public const string ExportCommand = "argus/command/export";
    public const string TagCommand = "argus/command/tags";
    public const string AnnotationCommand = "argus/command/annotation";
    public const string SidecarCommand = "argus/command/sidecars";
    public const string FolderTagCommand = "argus/command/folder-tags";
    public const string FolderCountQuery = "argus/query/folder-count";
    public const string TagListQuery = "argus/query/tags";
}

public enum NodeState
{
    Online,
    Scanning,
    Idle,
    Offline,
}

public enum GallerySort
{
    DateDescending,
    DateAscending,
    NameAscending,
}

public sealed record ThumbnailRequestMessage(
    Guid NodeId,
    IReadOnlyList<string> Sha256s);

/// <summary>
/// Base64 carries the image bytes as text of type ContentType, with Width and Height giving its
/// size.
/// </summary>
public sealed record ThumbnailItem(
    string Sha256,
    string ContentType,
    string Base64,
    int Width,
    int Height);

public sealed record ThumbnailResponseMessage(
    Guid NodeId,
    IReadOnlyList<ThumbnailItem> Items);

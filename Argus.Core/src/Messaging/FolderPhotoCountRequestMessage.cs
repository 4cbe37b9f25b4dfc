namespace Argus.Core.Messaging;

/// <summary>
/// Asks the node identified by <see cref="NodeId"/> for the number of photos
/// under <see cref="FolderPath"/>.
/// </summary>
public sealed record FolderPhotoCountRequestMessage(
    Guid NodeId,
    string FolderPath);

/*
 * Pairs a node and folder path with that folder's photo Count.
 */
namespace Argus.Core.Messaging;

public sealed record FolderPhotoCountResponseMessage(
    Guid NodeId,
    string FolderPath,
    int Count);

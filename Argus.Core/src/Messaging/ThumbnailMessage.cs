/*
 * Carries one thumbnail as Base64 text, with its node, path, content type, dimensions and UTC
 * timestamp.
 */
namespace Argus.Core.Messaging;

public sealed record ThumbnailMessage(
    Guid NodeId,
    string NodeName,
    string TenantId,
    string RelativePath,
    string Sha256,
    string ContentType,
    string Base64,
    int Width,
    int Height,
    DateTime TimestampUtc);

namespace Argus.Core.Messaging;

/// <summary>Ask an agent to generate &amp; return a preview image for a file identified by content hash.</summary>
public sealed record PreviewRequestMessage(Guid NodeId, string Sha256);

/// <summary>Base64-encoded preview image (PNG) or empty string when unavailable.</summary>
public sealed record PreviewResponseMessage(
    Guid NodeId,
    string Sha256,
    string ContentType,   // e.g. "image/png"
    string Base64,        // raw base64 of the PNG bytes (no data: prefix)
    int Width,
    int Height,
    string? Error = null);

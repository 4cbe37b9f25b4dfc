namespace Argus.Core.Messaging;

/// <summary>Ask an agent to replace the tag set for a file identified by content hash.</summary>
public sealed record SetTagsRequestMessage(Guid NodeId, string Sha256, IReadOnlyList<string> Tags);

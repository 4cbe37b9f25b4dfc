/*
 * Returns a node's tags, each paired with its usage Count.
 */
namespace Argus.Core.Messaging;

public sealed record TagListResponseMessage(
    Guid NodeId,
    IReadOnlyList<TagUsage> Tags);

public sealed record TagUsage(string Tag, int Count);

namespace Argus.Core.Messaging;

/// <summary>
/// Asks the node identified by <see cref="NodeId"/> for its tags and how
/// often each is used.
/// </summary>
public sealed record TagListRequestMessage(Guid NodeId);

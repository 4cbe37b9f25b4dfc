namespace Argus.Core.Models;

/// <summary>What a node says about itself. The human name is a convenience only; the id is the identity.</summary>
public sealed class NodeInfo
{
    /// <summary>
    /// Only set at creation, since the id is the node's identity and must not change.
    /// </summary>
    public Guid Id { get; init; }
    public required string Name { get; set; }
    public required string RootPath { get; set; }
    /// <summary>
    /// Turned into the topic key by ArgusTenant, so a blank value stops the node starting.
    /// </summary>
    public required string TenantId { get; set; }
    public byte[]? PublicKey { get; set; }
    public DateTime CreatedUtc { get; init; }
}

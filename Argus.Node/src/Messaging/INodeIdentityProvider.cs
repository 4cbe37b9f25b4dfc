using Argus.Core.Models;

namespace Argus.Node.Messaging;

/// <summary>
/// Persistent node identity, shared by the discovery layer and the inventory.
/// </summary>
public interface INodeIdentityProvider
{
    /// <summary>
    /// Exposed as a property so callers read the same identity each time rather than creating one.
    /// </summary>
    NodeInfo Current { get; }
}

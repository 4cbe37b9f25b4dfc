/*
 * Resolves the node's identity on first access by asking the repository to get or create the
 * record for the configured name, root path and tenant, then returns that cached value. Options
 * are read only once, so later configuration changes are not reflected.
 */
using Argus.Core.Models;
using Argus.Node.Configuration;
using Argus.Node.Storage;
using Microsoft.Extensions.Options;

namespace Argus.Node.Messaging;

/// <summary>
/// Default implementation of <see cref="INodeIdentityProvider"/>. The
/// identity is resolved once from the database (created on first use) and
/// cached afterwards.
/// </summary>
public sealed class NodeIdentityProvider : INodeIdentityProvider
{
    private readonly IOptions<NodeOptions> _options;
    private readonly INodeRepository _nodeRepository;

    public NodeIdentityProvider(IOptions<NodeOptions> options, INodeRepository nodeRepository)
    {
        _options = options;
        _nodeRepository = nodeRepository;
    }

    private readonly Lock _gate = new();
    private NodeInfo? _cached;

    public NodeInfo Current
    {
        get
        {
            // Lock-free fast path; the local copy makes the check and the return use the same
            // reference.
            var cached = _cached;
            if (cached is not null) return cached;

            lock (_gate)
            {
                // Re-checked under the lock so concurrent first callers trigger only one
                // repository call.
                if (_cached is not null) return _cached;
                var options = _options.Value;
                _cached = _nodeRepository.GetOrCreate(options.Name, options.RootPath, options.TenantId);
                return _cached;
            }
        }
    }
}

using Argus.Core.Messaging;
using Argus.Core.Models;
using Argus.Node.Configuration;
using Argus.Node.Messaging;
using Argus.Node.Scanning;
using Argus.Node.Storage;
using Dapper;
using MqttServices.Core.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using MqttServices.Core.Extensions;
using System;

namespace Argus.Node.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds the Argus node's core (offline) engine: configuration, storage, scanning and
    /// file indexing — everything except the MQTT comm service, which is an independent layer
    /// added afterwards via <see cref="AddArgusNodeMqtt"/>.
    /// </summary>
    public static IServiceCollection AddArgusNode(this IServiceCollection services, IConfiguration configuration)
    {
        // Dapper: map snake_case DB columns onto PascalCase properties for POCOs
        // with no explicit per-query aliasing needed.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        // These Dapper settings are process-wide static state, so they affect every query in the
        // process, not just this container.
        SqlMapper.AddTypeHandler(new GuidTypeHandler());

        // Validation runs when the options are first resolved, so a missing Name or RootPath fails
        // at that point rather than at registration.
        services.AddOptions<NodeOptions>()
            .Bind(configuration.GetSection(NodeOptions.SectionName))
            .Validate(o => !string.IsNullOrWhiteSpace(o.Name), "Argus:Node:Name is required.")
            .Validate(o => !string.IsNullOrWhiteSpace(o.RootPath), "Argus:Node:RootPath is required.");

        services.AddSingleton<IInventoryConnectionFactory, InventoryConnectionFactory>();
        services.AddSingleton<IInventoryLock, InventoryLock>();
        services.AddSingleton<SchemaMigrator>();
        services.AddSingleton<INodeRepository, NodeRepository>();
        services.AddSingleton<IFileRepository, FileRepository>();
        services.AddSingleton<IScanRunRepository, ScanRunRepository>();
        services.AddSingleton<IThumbnailRepository, ThumbnailRepository>();
        services.AddSingleton<IPickRepository, PickRepository>();
        services.AddSingleton<ITagRepository, TagRepository>();
        services.AddSingleton<ISidecarStateRepository, SidecarStateRepository>();

        services.AddSingleton<IFileSystemEnumerator, FileSystemEnumerator>();
        services.AddSingleton<IFileHasher, Sha256FileHasher>();
        services.AddSingleton<IExifReader, ExifReader>();
        services.AddSingleton<IThumbnailGenerator, SkiaThumbnailGenerator>();
        services.AddSingleton<IScanService, ScanService>();
        services.AddSingleton<IPickExportService, PickExportService>();
        services.AddSingleton<ISidecarService, SidecarService>();

        services.AddSingleton<INodeIdentityProvider, NodeIdentityProvider>();
        services.AddSingleton<IPairingTokenProvider, PairingTokenProvider>();
        // Registered as the default so the core runs offline; AddArgusNodeMqtt replaces it and
        // must be called after this method.
        services.AddSingleton<INodeEventPublisher, NullNodeEventPublisher>();

        return services;
    }

    /// <summary>
    /// Adds the MQTT communication service on top of the node core. This is the one place that
    /// references MqttServices.Core — the core engine stays transport-agnostic, and a
    /// node without this comm layer is fully functional in offline/portable mode.
    /// </summary>
    public static IServiceCollection AddArgusNodeMqtt(this IServiceCollection services, IConfiguration configuration)
    {
        // Read straight from configuration, so the "demo" default on NodeOptions.TenantId does not
        // apply here.
        var tenantId = configuration["Argus:Node:TenantId"];

        var nodeName = configuration["Argus:Node:Name"];

        services.AddMqttMessagingService((MqttClientSettings opts) =>
        {
            // Appsettings:MqttClientSettings

            ConfigurationBinder.Bind(configuration.GetSection(nameof(MqttClientSettings)), opts);

            opts.ApplicationKey = ArgusTenant.ApplicationKeyFor(tenantId);
            opts.ServiceName = UniqueServiceName(nodeName) ;
        });

        // Removing first keeps a single INodeEventPublisher registration; otherwise resolution
        // would return the last one but enumeration would include the null publisher.
        services.RemoveAll<INodeEventPublisher>();
        services.AddSingleton<MqttNodeEventPublisher>();
        // Forwarding to the concrete singleton means the interface and the concrete type share one
        // instance.
        services.AddSingleton<INodeEventPublisher>(sp => sp.GetRequiredService<MqttNodeEventPublisher>());
        services.AddHostedService<NodeHeartbeatService>();
        services.AddHostedService<NodeQueryService>();

        return services;
    }

    /// <summary>
    /// A client id (= transport identity = node id) unique to this node *instance*: name +
    /// machine, plus a random suffix so a remote node and its local counterpart can't collide.
    /// </summary>
    private static string UniqueServiceName(string nodeName)
    {
        var name = ArgusTenant.Normalise(nodeName);
        // Falls back to "node" when normalisation leaves nothing, so the id never has an empty
        // segment.
        if (name.Length == 0)
            name = "node";
        // Six hex characters from a new GUID, regenerated at every startup, so the service name
        // changes on each run.
        var suffix = Guid.NewGuid().ToString("N")[..6];

        return $"argus-node-{name}-{ArgusTenant.Normalise(Environment.MachineName)}-{suffix}";
    }
}

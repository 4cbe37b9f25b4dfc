/*
 * Starts the node host and then takes one of two paths. With `import` as the first argument it
 * reads sidecars once and exits: it takes the inventory lock first, logs and stops at once if
 * another holder has it, and migrates the schema before reading files. Otherwise it adds the MQTT
 * layer only when configured and runs ScanWorker.
 */
using Argus.Node.DependencyInjection;
using Argus.Node.Hosting;
using Argus.Node.Scanning;
using Argus.Node.Storage;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddArgusNode(builder.Configuration);

// `argus-node import`: reads the sidecars of every present photo, including unchanged ones, then exits.
if (args is ["import", ..])
{
    using var host = builder.Build();
    var logger = host.Services.GetRequiredService<ILogger<Program>>();
    try
    {
        host.Services.GetRequiredService<IInventoryLock>().Acquire();
    }
    catch (InventoryLockedException ex)
    {
        logger.LogCritical(ex.Message);
        return;
    }

    host.Services.GetRequiredService<SchemaMigrator>().Migrate();
    var files = host.Services.GetRequiredService<IFileRepository>();
    var sidecars = host.Services.GetRequiredService<ISidecarService>();
    // A hash counts once if the import of at least one of its paths returns true; Count with a
    // predicate still calls Import for every path.
    var imported = files.GetHashesInFolder("")
        .Count(sha => files.GetPathsForHash(sha).Count(path => sidecars.Import(path, sha)) > 0);
    logger.LogInformation("Import done: {Count} photo(s) took metadata from a sidecar.", imported);
    return;
}

// Without an MqttClientSettings section the node runs offline on NullNodeEventPublisher.
if (builder.Configuration.GetSection("MqttClientSettings").Exists())
{
    builder.Services.AddArgusNodeMqtt(builder.Configuration);
}

builder.Services.AddHostedService<ScanWorker>();
builder.Build().Run();

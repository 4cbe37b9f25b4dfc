using Argus.Node.DependencyInjection;
using Argus.Node.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddArgusNode(builder.Configuration);
// Without an MqttClientSettings section the node runs offline on NullNodeEventPublisher.
if (builder.Configuration.GetSection("MqttClientSettings").Exists())
{
    builder.Services.AddArgusNodeMqtt(builder.Configuration);
}

builder.Services.AddHostedService<ScanWorker>();
builder.Build().Run();

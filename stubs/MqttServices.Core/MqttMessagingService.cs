// Stand-in for MqttServices.Core, which no package registry serves: the messaging service on MQTTnet.
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MqttServices.Core.Client;
using MqttServices.Core.Common;

namespace MqttServices.Core.Services;

/// <summary>
/// Connects in the background, and again after a drop. Events go to <c>&lt;ApplicationKey&gt;/&lt;exchange&gt;</c>
/// as JSON; requests arrive on <c>&lt;ApplicationKey&gt;/request/&lt;exchange&gt;</c> as
/// <c>{"MessageId":"…","Value":{…}}</c> and are answered in the same shape on
/// <c>&lt;ApplicationKey&gt;/response/&lt;exchange&gt;</c>.
/// </summary>
internal sealed class MqttMessagingService : BackgroundService, IMessagingManager, IMqttClientService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly MqttClientSettings _settings;
    private readonly ILogger<MqttMessagingService> _logger;
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

    public MqttMessagingService(MqttClientSettings settings, ILogger<MqttMessagingService> logger)
    {
        _settings = settings;
        _logger = logger;
        _client.ApplicationMessageReceivedAsync += OnMessageAsync;
    }

    public bool IsConnected => _client.IsConnected;

    public event EventHandler<Payload>? RequestReceived;

    private string RequestPrefix => $"{_settings.ApplicationKey}/request/";

    public Task SendMessage<T>(T payload, string exchange) =>
        PublishAsync($"{_settings.ApplicationKey}/{exchange}", payload);

    public Task SendMessageResponse(Payload payload) =>
        PublishAsync($"{_settings.ApplicationKey}/response/{payload.ExchangeName}", new { payload.MessageId, payload.Value });

    private Task PublishAsync(string topic, object? body) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(JsonSerializer.SerializeToUtf8Bytes(body))
            .Build());

    private Task OnMessageAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        if (!topic.StartsWith(RequestPrefix, StringComparison.Ordinal))
            return Task.CompletedTask;

        try
        {
            using var body = JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString());
            var root = body.RootElement;
            var request = new Payload(topic[RequestPrefix.Length..], root.GetProperty("Value").Clone(),
                root.GetProperty("MessageId").GetString() ?? "");
            RequestReceived?.Invoke(this, request);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            _logger.LogWarning("Ignored malformed request on {Topic}: {Error}", topic, ex.Message);
        }

        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(_settings.Host, _settings.Port)
            .WithClientId(_settings.ServiceName)
            .Build();

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!_client.IsConnected)
            {
                try
                {
                    await _client.ConnectAsync(options, stoppingToken);
                    await _client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                        .WithTopicFilter(RequestPrefix + "#").Build(), stoppingToken);
                    _logger.LogInformation("MQTT connected to {Host}:{Port} as {ClientId}.",
                        _settings.Host, _settings.Port, _settings.ServiceName);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning("MQTT connect to {Host}:{Port} failed: {Error}", _settings.Host, _settings.Port, ex.Message);
                }
            }

            try
            {
                await Task.Delay(RetryDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (_client.IsConnected)
            await _client.DisconnectAsync(cancellationToken: cancellationToken);
    }

    public override void Dispose()
    {
        _client.Dispose();
        base.Dispose();
    }
}

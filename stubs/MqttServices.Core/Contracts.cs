// Stand-in for MqttServices.Core, which no package registry serves: only the members that the
// Argus node calls, doing the real work on MQTTnet (see MqttMessagingService).

namespace MqttServices.Core.Client
{
    /// <summary>Where and as whom the messaging service connects.</summary>
    public sealed class MqttClientSettings
    {
        /// <summary>First topic level of every message this service sends or takes.</summary>
        public string ApplicationKey { get; set; } = "";

        /// <summary>The MQTT client id.</summary>
        public string ServiceName { get; set; } = "";

        public string Host { get; set; } = "localhost";

        public int Port { get; set; } = 1883;
    }

    public interface IMqttClientService
    {
        bool IsConnected { get; }
    }
}

namespace MqttServices.Core.Common
{
    /// <summary>One request or response: the exchange it travels on, its body and the id that pairs them.</summary>
    public sealed record Payload(string ExchangeName, object? Value, string MessageId);
}

namespace MqttServices.Core.Services
{
    using MqttServices.Core.Common;

    public interface IMessagingManager
    {
        /// <summary>Publishes an event to <c>&lt;ApplicationKey&gt;/&lt;exchange&gt;</c>.</summary>
        Task SendMessage<T>(T payload, string exchange);

        /// <summary>Answers a request on <c>&lt;ApplicationKey&gt;/response/&lt;exchange&gt;</c>.</summary>
        Task SendMessageResponse(Payload payload);

        /// <summary>Raised for each message on <c>&lt;ApplicationKey&gt;/request/&lt;exchange&gt;</c>.</summary>
        event EventHandler<Payload>? RequestReceived;
    }
}

namespace MqttServices.Core.Extensions
{
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using MqttServices.Core.Client;
    using MqttServices.Core.Services;

    public static class ServiceCollectionExtensions
    {
        /// <summary>Registers the messaging service; it connects in the background once the host starts.</summary>
        public static IServiceCollection AddMqttMessagingService(this IServiceCollection services, Action<MqttClientSettings> configure)
        {
            var settings = new MqttClientSettings();
            configure(settings);
            services.AddSingleton(settings);
            services.AddSingleton<MqttMessagingService>();
            services.AddSingleton<IMessagingManager>(sp => sp.GetRequiredService<MqttMessagingService>());
            services.AddSingleton<IMqttClientService>(sp => sp.GetRequiredService<MqttMessagingService>());
            services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<MqttMessagingService>());
            return services;
        }
    }
}

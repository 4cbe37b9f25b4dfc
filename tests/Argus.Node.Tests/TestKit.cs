/*
 * Test helpers. PhotoRoot builds a temp photo tree and the arguments that point the node at it;
 * Node runs the real entry point, or a daemon host with MQTT that the test controls; Mosquitto
 * launches a broker process on a free port; Hub records every message under a key and sends
 * requests in the MessageId and Value shape the node answers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Argus.Node.Configuration;
using Argus.Node.DependencyInjection;
using Argus.Node.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using SkiaSharp;

namespace Argus.Node.Tests;

/// <summary>A photo root in a temp folder, with the images a test puts into it.</summary>
public sealed class PhotoRoot : IDisposable
{
    /// <summary>
    /// Each instance gets its own fresh folder, which Dispose deletes recursively.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("argus-test-").FullName;

    public string Full(string relativePath) => System.IO.Path.Combine(Path, relativePath);

    /// <summary>A solid-colour image, encoded by the file's extension (.png or JPEG).</summary>
    public string AddImage(string relativePath, int width = 120, int height = 80, byte shade = 90)
    {
        using var bitmap = new SKBitmap(width, height);
        // The shade sets the red channel, so images of the same size but different shades differ
        // in content and hash.
        bitmap.Erase(new SKColor(shade, 40, 200));
        using var data = bitmap.Encode(
            relativePath.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 80);
        return AddBytes(relativePath, data.ToArray());
    }

    /// <summary>A 96×64 JPEG taken by a "Canon EOS R5" at 54.3 N 10.1 E, on the given date.</summary>
    public string AddExifPhoto(string relativePath, string taken = "2024:07:14 10:30:00")
    {
        // Copies data/exif.jpg from the test output folder and overwrites only the first
        // occurrence of its date; the replacement must keep the 19-character format so the bytes
        // around it stay in place.
        var bytes = File.ReadAllBytes(System.IO.Path.Combine(AppContext.BaseDirectory, "data", "exif.jpg"));
        var at = bytes.AsSpan().IndexOf("2024:07:14 10:30:00"u8);
        Encoding.ASCII.GetBytes(taken).CopyTo(bytes, at);
        return AddBytes(relativePath, bytes);
    }

    public string AddBytes(string relativePath, byte[] bytes)
    {
        var full = Full(relativePath);
        // Creates missing parent folders before writing.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return full;
    }

    public string[] Args(params string[] extra) =>
        ["--Argus:Node:Name=Test Node", $"--Argus:Node:RootPath={Path}", .. extra];

    /// <summary>The node's own container on this root, to look into the inventory.</summary>
    public ServiceProvider Services() => new ServiceCollection()
        .AddLogging()
        .AddArgusNode(new ConfigurationBuilder().AddCommandLine(Args()).Build())
        .BuildServiceProvider();

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class Node
{
    /// <summary>Runs argus-node's own start with these arguments, until it exits.</summary>
    public static void Run(params string[] args) =>
        typeof(NodeOptions).Assembly.EntryPoint!.Invoke(null, [args]);

    /// <summary>Starts the node with the MQTT layer, joined as the start joins it.</summary>
    public static async Task<IHost> StartWithMqttAsync(params string[] args)
    {
        // Follows Program's daemon path but always adds MQTT and returns after StartAsync; the
        // caller stops and disposes the host.
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddArgusNode(builder.Configuration);
        builder.Services.AddArgusNodeMqtt(builder.Configuration);
        builder.Services.AddHostedService<ScanWorker>();
        var host = builder.Build();
        await host.StartAsync();
        return host;
    }
}

/// <summary>Debian's mosquitto on a free loopback port, for as long as the test needs it.</summary>
public sealed class Mosquitto : IDisposable
{
    private readonly Process _process;

    public Mosquitto()
    {
        // Port 0 lets the OS choose a free port, which is released at once for mosquitto to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Uses /usr/sbin/mosquitto when present, otherwise whatever is on PATH.
        var binary = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
        _process = Process.Start(new ProcessStartInfo(binary, $"-p {Port}") { RedirectStandardError = true })!;
        // Probes until a connection succeeds: tries 0 to 49 each sleep 100 ms, so after about 5 s
        // the next SocketException escapes the filter and the constructor throws.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException) when (tries < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    /// <summary>
    /// The tenant and broker settings that AddArgusNodeMqtt needs.
    /// </summary>
    public string[] NodeArgs(string tenant) =>
        [$"--Argus:Node:TenantId={tenant}", "--MqttClientSettings:Host=127.0.0.1", $"--MqttClientSettings:Port={Port}"];

    public void Dispose()
    {
        // Waiting after Kill ensures the process has exited before its handle is disposed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>Plays the hub: takes every message under the tenant's key and sends requests.</summary>
public sealed class Hub : IAsyncDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly string _key;

    private Hub(string key) => _key = key;

    public ConcurrentQueue<(string Topic, JsonElement Body)> Received { get; } = new();

    public static async Task<Hub> ConnectAsync(int port, string key)
    {
        var hub = new Hub(key);
        hub._client.ApplicationMessageReceivedAsync += e =>
        {
            // Strips "key/" from the topic, so answers are recorded as "response/…"; every payload
            // must be valid JSON.
            hub.Received.Enqueue((e.ApplicationMessage.Topic[(key.Length + 1)..],
                JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString()).RootElement));
            return Task.CompletedTask;
        };
        await hub._client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        // key/# also covers the hub's own requests, which therefore appear in Received.
        await hub._client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(key + "/#").Build());
        return hub;
    }

    /// <summary>Sends a request and returns the Value of its answer.</summary>
    public async Task<JsonElement> RequestAsync(string exchange, object value)
    {
        // A fresh GUID pairs this request with its answer.
        var id = Guid.NewGuid().ToString();
        await SendAsync(exchange, value, id);
        var (_, body) = await WaitForAsync(m => m.Topic == "response/" + exchange
            && m.Body.GetProperty("MessageId").GetString() == id);
        return body.GetProperty("Value");
    }

    public Task SendAsync(string exchange, object value, string messageId) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic($"{_key}/request/{exchange}")
            .WithPayload(JsonSerializer.Serialize(new { MessageId = messageId, Value = value }))
            .Build());

    /// <summary>
    /// Polls every 50 ms and scans the whole queue from the start each time, so it returns the
    /// earliest matching message ever received, not only a new one; after the deadline it throws
    /// TimeoutException.
    /// </summary>
    public async Task<(string Topic, JsonElement Body)> WaitForAsync(Func<(string Topic, JsonElement Body), bool> match, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            foreach (var message in Received)
            {
                if (match(message))
                    return message;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("No matching message arrived.");
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnects before disposing the client.
        await _client.DisconnectAsync();
        _client.Dispose();
    }
}

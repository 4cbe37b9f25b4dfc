/*
 * Tests of the events a daemon node publishes over MQTT, each test using its own broker and photo
 * root; StartAsync keeps the node running after its scan.
 */
using System.Text.Json;
using Argus.Node.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Argus.Node.Tests;

public sealed class NodeEventTests : IDisposable
{
    private readonly PhotoRoot _root = new();
    private readonly Mosquitto _broker = new();

    public void Dispose()
    {
        _broker.Dispose();
        _root.Dispose();
    }

    private Task<IHost> StartAsync() =>
        Node.StartWithMqttAsync([.. _root.Args("--Argus:Node:ExitAfterScan=false"), .. _broker.NodeArgs("Events")]);

    private static int Int(JsonElement body, string name) => body.GetProperty(name).GetInt32();

    [Fact]
    public async Task ScanPublishesStatusProgressThumbnailsAndCompletion()
    {
        _root.AddImage("a.jpg");
        _root.AddImage("b.png");
        // 500 two-byte clips, each with different content; with two images they make 502 files,
        // enough for one progress event.
        for (var i = 0; i < 500; i++)
            _root.AddBytes($"clips/{i}.mp4", [(byte)i, (byte)(i >> 8)]);
        await using var hub = await Hub.ConnectAsync(_broker.Port, "argus.events");

        using var host = await StartAsync();
        var (_, completed) = await hub.WaitForAsync(m => m.Topic == "argus/nodes/scan/completed");
        // Waiting for the idle status as well ensures every status has arrived before the host
        // stops.
        await hub.WaitForAsync(m => m.Topic == "argus/nodes/status" && Int(m.Body, "State") == 2);
        await host.StopAsync();

        // On a fresh inventory all 502 files are seen and added.
        Assert.Equal((502, 502, 0, 0), (Int(completed, "FilesSeen"), Int(completed, "FilesAdded"), Int(completed, "FilesRemoved"), Int(completed, "FilesUnchanged")));
        var progress = Assert.Single(hub.Received, m => m.Topic == "argus/nodes/scan/progress").Body;
        Assert.Equal((500, 502), (Int(progress, "FilesProcessed"), Int(progress, "FilesTotal")));
        // Thumbnails are published only for the two images, not for the clips.
        Assert.Equal(["a.jpg", "b.png"], hub.Received.Where(m => m.Topic == "argus/nodes/thumbnail")
            .Select(m => m.Body.GetProperty("RelativePath").GetString()).Order());
        var statuses = hub.Received.Where(m => m.Topic == "argus/nodes/status").Select(m => m.Body).ToList();
        // Statuses arrive in the order 0, 1, 2, and the last reports 502 files.
        Assert.Equal([0, 1, 2], statuses.Select(s => Int(s, "State")));
        Assert.Equal(502, Int(statuses[2], "FileCount"));
        var token = host.Services.GetRequiredService<IPairingTokenProvider>().Current;
        // Every status carries the token that is current after the scan.
        Assert.All(statuses, s => Assert.Equal(token, s.GetProperty("PairingToken").GetString()));
    }

    [Fact]
    public async Task RotatingThePairingTokenPushesAFreshStatusAtOnce()
    {
        _root.AddImage("a.jpg");
        await using var hub = await Hub.ConnectAsync(_broker.Port, "argus.events");
        using var host = await StartAsync();
        await hub.WaitForAsync(m => m.Topic == "argus/nodes/status" && Int(m.Body, "State") == 2);

        // Rotate returns the new token, which the next status must carry.
        var token = host.Services.GetRequiredService<IPairingTokenProvider>().Rotate();

        var (_, repeated) = await hub.WaitForAsync(m => m.Topic == "argus/nodes/status"
            && m.Body.GetProperty("PairingToken").GetString() == token, seconds: 10);
        // The pushed status repeats idle state 2 and the single file.
        Assert.Equal((2, 1), (Int(repeated, "State"), Int(repeated, "FileCount")));
        await host.StopAsync();
    }

    [Fact]
    public async Task MqttLayerWithoutTenantRefusesToStart()
    {
        // MQTT settings without a TenantId make the start throw an ArgumentException naming that
        // setting.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => Node.StartWithMqttAsync(
            [.. _root.Args(), $"--MqttClientSettings:Port={_broker.Port}"]));
        Assert.Contains("Set Argus:Node:TenantId", error.Message);
    }
}

/*
 * xUnit tests that drive a node's request exchanges over a real mosquitto broker. ScannedNode
 * builds one photo root, starts the node in daemon mode and waits for its idle status, and every
 * test shares that single fixture. Because state carries over between tests, filtered list checks
 * use tag names that only one test sets, and the export test clears its pick before it ends.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Argus.Node.Tests;

/// <summary>A scanned node in daemon mode on mosquitto, and a hub that talks to it.</summary>
public sealed class ScannedNode : IAsyncLifetime
{
    public PhotoRoot Root { get; } = new();
    public Mosquitto Broker { get; } = new();
    public Hub Hub { get; private set; } = null!;
    public IHost Host { get; private set; } = null!;
    public Guid NodeId { get; private set; }

    public async Task InitializeAsync()
    {
        // Six files: two EXIF photos with different dates, a 400×300 JPEG, a PNG, a .jpg that
        // cannot be decoded and a .dng.
        Root.AddExifPhoto("2024/trip/exif.jpg");
        Root.AddExifPhoto("2024/old.jpg", taken: "2019:01:02 03:04:05");
        Root.AddImage("2024/trip/forest.jpg", 400, 300);
        Root.AddImage("misc/red.png", 30, 20, shade: 250);
        Root.AddBytes("misc/broken.jpg", "not an image"u8.ToArray());
        Root.AddBytes("raw/shot.dng", "raw sensor data"u8.ToArray());

        // The hub subscribes before the node starts, so the node's first status messages are not
        // missed.
        Hub = await Hub.ConnectAsync(Broker.Port, "argus.exchanges");
        // ExitAfterScan=false keeps the node running to answer requests after its scan; with dng
        // in the extensions, raw/shot.dng is indexed, as the IncludeRaw query shows.
        Host = await Node.StartWithMqttAsync(
            [.. Root.Args("--Argus:Node:ExitAfterScan=false", "--Argus:Node:Extensions:0=dng"), .. Broker.NodeArgs("Exchanges")]);
        // State 2 is the status that follows the scan, so the inventory is filled once it arrives;
        // every request carries the NodeId taken from it.
        var (_, idle) = await Hub.WaitForAsync(m => m.Topic == "argus/nodes/status" && m.Body.GetProperty("State").GetInt32() == 2);
        NodeId = idle.GetProperty("NodeId").GetGuid();
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file's current bytes, the form the node uses as a photo's
    /// Sha256.
    /// </summary>
    public string Sha(string relativePath) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Root.Full(relativePath))));

    public async Task DisposeAsync()
    {
        // The host stops before the broker is killed and the root folder is deleted beneath it.
        await Host.StopAsync();
        Host.Dispose();
        await Hub.DisposeAsync();
        Broker.Dispose();
        Root.Dispose();
    }
}

public sealed class HubExchangeTests(ScannedNode node) : IClassFixture<ScannedNode>
{
    /// <summary>
    /// Returns only the Value of the answer whose MessageId matches the request.
    /// </summary>
    private Task<JsonElement> Ask(string exchange, object value) => node.Hub.RequestAsync(exchange, value);

    private static string[] Paths(JsonElement list) =>
        list.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("RelativePath").GetString()!).ToArray();

    /// <summary>
    /// Fetches up to 50 items of one sorted list, filtered by tags or picks, and keeps only their
    /// paths.
    /// </summary>
    private async Task<string[]> ListAsync(object? tags = null, bool onlyPicks = false) =>
        Paths(await Ask("argus/query/files", new { node.NodeId, Skip = 0, Take = 50, Sort = 2, Tags = tags, OnlyPicks = onlyPicks }));

    [Fact]
    public async Task FileListPagesSortsAndLeavesOutRaw()
    {
        // Total counts every match, not just the page: 5 is the six files minus the .dng.
        var newestFirst = await Ask("argus/query/files", new { node.NodeId, Skip = 0, Take = 3 });
        Assert.Equal(5, newestFirst.GetProperty("Total").GetInt32());
        Assert.Equal(["2024/trip/exif.jpg", "2024/old.jpg", "2024/trip/forest.jpg"], Paths(newestFirst));

        // Skip 1, Take 2 returns the second and third items of this order.
        var oldestFirst = await Ask("argus/query/files", new { node.NodeId, Skip = 1, Take = 2, Sort = 1 });
        Assert.Equal(["2024/trip/exif.jpg", "2024/trip/forest.jpg"], Paths(oldestFirst));

        // IncludeRaw brings the total to 6; the expected list shows the grouping, with
        // 2024/old.jpg ahead of 2024/trip.
        var byFolder = await Ask("argus/query/files", new { node.NodeId, Skip = 0, Take = 9, Sort = 1, GroupByFolder = true, IncludeRaw = true });
        Assert.Equal(6, byFolder.GetProperty("Total").GetInt32());
        Assert.Equal(["2024/old.jpg", "2024/trip/exif.jpg", "2024/trip/forest.jpg", "misc/broken.jpg", "misc/red.png", "raw/shot.dng"],
            Paths(byFolder));
        // Index 1 in the grouped order is 2024/trip/exif.jpg, whose camera and date come from the
        // EXIF fixture.
        var exif = byFolder.GetProperty("Items")[1];
        Assert.Equal(("Canon EOS R5", "2024-07-14T10:30:00"),
            (exif.GetProperty("Camera").GetString(), exif.GetProperty("DateTaken").GetString()));
    }

    [Fact]
    public async Task TagsAreStoredFilterTheListAndReachTheSidecar()
    {
        var forest = node.Sha("2024/trip/forest.jpg");
        // Three tags are sent and two are stored: " beach " is dropped beside "beach", and the
        // given order is kept.
        var stored = await Ask("argus/command/tags", new { node.NodeId, Sha256 = forest, Tags = new[] { "Holiday|Baltic", "beach", " beach " } });
        Assert.Equal(["Holiday|Baltic", "beach"], stored.GetProperty("Tags").EnumerateArray().Select(t => t.GetString()));
        await Ask("argus/command/tags", new { node.NodeId, Sha256 = node.Sha("2024/old.jpg"), Tags = new[] { "Holiday" } });

        // forest.jpg matches "Holiday" through its tag "Holiday|Baltic", so a filter on a parent
        // also finds its child tags.
        Assert.Equal(["2024/old.jpg", "2024/trip/forest.jpg"], await ListAsync(new[] { "Holiday" }));
        // With two tags only photos carrying both match: old.jpg has "Holiday" but not "beach".
        Assert.Equal(["2024/trip/forest.jpg"], await ListAsync(new[] { "Holiday", "beach" }));
        // A prefix of a tag name does not match.
        Assert.Empty(await ListAsync(new[] { "Holi" }));
        // The sidecar sits beside the photo, named with ".xmp" appended, and holds the
        // hierarchical tag as written.
        Assert.Contains("<rdf:li>Holiday|Baltic</rdf:li>", File.ReadAllText(node.Root.Full("2024/trip/forest.jpg.xmp")));
    }

    [Fact]
    public async Task AnnotationIsStoredListedAndWrittenToTheSidecar()
    {
        var red = node.Sha("misc/red.png");
        var answer = await Ask("argus/command/annotation", new { node.NodeId, Sha256 = red, Title = "Red", Description = "A red square", Rating = 4 });
        Assert.True(answer.GetProperty("Ok").GetBoolean());

        // Fifty items cover all five listed photos, so Single finds the annotated one by hash.
        var item = (await Ask("argus/query/files", new { node.NodeId, Skip = 0, Take = 50 })).GetProperty("Items")
            .EnumerateArray().Single(i => i.GetProperty("Sha256").GetString() == red);
        Assert.Equal(("Red", "A red square", 4),
            (item.GetProperty("Title").GetString(), item.GetProperty("Description").GetString(), item.GetProperty("Rating").GetInt32()));
        Assert.Contains("Red", File.ReadAllText(node.Root.Full("misc/red.png.xmp")));
    }

    [Fact]
    public async Task PickSetsAndClearsTheFlag()
    {
        var exif = node.Sha("2024/trip/exif.jpg");
        var picked = await Ask("argus/command/pick", new { node.NodeId, Sha256 = exif, IsPicked = true });
        Assert.True(picked.GetProperty("Ok").GetBoolean());
        // Only the photo just picked is listed; picks from other tests are cleared by the time
        // they end.
        Assert.Equal(["2024/trip/exif.jpg"], await ListAsync(onlyPicks: true));

        await Ask("argus/command/pick", new { node.NodeId, Sha256 = exif, IsPicked = false });
        Assert.Empty(await ListAsync(onlyPicks: true));
    }

    [Fact]
    public async Task ExportCopiesPicksToTheDefaultOrAFullPathAndRefusesARelativeOne()
    {
        // old.jpg becomes the only pick, which is why the export below reports Copied 1.
        await Ask("argus/command/pick", new { node.NodeId, Sha256 = node.Sha("2024/old.jpg"), IsPicked = true });

        var byDefault = await Ask("argus/command/export", new { node.NodeId });
        var defaultTarget = byDefault.GetProperty("TargetPath").GetString()!;
        // Without a TargetPath the copy goes under _ArgusExport in the photo root, keeping each
        // photo's relative folders.
        Assert.StartsWith(node.Root.Full("_ArgusExport"), defaultTarget);
        Assert.True(File.Exists(Path.Combine(defaultTarget, "2024", "old.jpg")));

        var target = node.Root.Full("phone");
        var toPath = await Ask("argus/command/export", new { node.NodeId, TargetPath = target });
        // On success Error is JSON null.
        Assert.Equal((1, JsonValueKind.Null), (toPath.GetProperty("Copied").GetInt32(), toPath.GetProperty("Error").ValueKind));
        Assert.True(File.Exists(Path.Combine(target, "2024", "old.jpg")));

        var relative = await Ask("argus/command/export", new { node.NodeId, TargetPath = "relative/picks" });
        // A relative target is refused with an error and nothing is copied.
        Assert.Contains("not a full path", relative.GetProperty("Error").GetString());
        Assert.Equal(0, relative.GetProperty("Copied").GetInt32());

        // Clearing the pick keeps the onlyPicks lists of later tests free of old.jpg.
        await Ask("argus/command/pick", new { node.NodeId, Sha256 = node.Sha("2024/old.jpg"), IsPicked = false });
    }

    [Fact]
    public async Task ThumbnailsAnswerOnlyStoredHashes()
    {
        var exif = node.Sha("2024/trip/exif.jpg");
        // Three hashes are asked for and one answer comes back: broken.jpg has no stored thumbnail
        // and "unknown" is no stored hash.
        var answer = await Ask("argus/query/thumbnails", new { node.NodeId, Sha256s = new[] { exif, node.Sha("misc/broken.jpg"), "unknown" } });
        var item = Assert.Single(answer.GetProperty("Items").EnumerateArray());
        // 96×64 is the EXIF photo's own size, so a photo smaller than the thumbnail keeps its
        // size.
        Assert.Equal((exif, "image/webp", 96, 64), (item.GetProperty("Sha256").GetString(), item.GetProperty("ContentType").GetString(),
            item.GetProperty("Width").GetInt32(), item.GetProperty("Height").GetInt32()));
        // Bytes 8 to 11 of a WebP file are its RIFF form type "WEBP".
        Assert.Equal("WEBP"u8.ToArray(), Convert.FromBase64String(item.GetProperty("Base64").GetString()!)[8..12]);
    }

    [Fact]
    public async Task PreviewRendersTheOriginalOrAnswersWithAnError()
    {
        var forest = await Ask("argus/query/preview", new { node.NodeId, Sha256 = node.Sha("2024/trip/forest.jpg") });
        // The preview keeps the original's 400×300 and leaves Error null.
        Assert.Equal(("image/webp", 400, 300, JsonValueKind.Null), (forest.GetProperty("ContentType").GetString(),
            forest.GetProperty("Width").GetInt32(), forest.GetProperty("Height").GetInt32(), forest.GetProperty("Error").ValueKind));
        Assert.Equal("WEBP"u8.ToArray(), Convert.FromBase64String(forest.GetProperty("Base64").GetString()!)[8..12]);

        // An unknown hash gets an answer with an error rather than no answer.
        var gone = await Ask("argus/query/preview", new { node.NodeId, Sha256 = "0000" });
        Assert.Equal("Photo is no longer in the inventory.", gone.GetProperty("Error").GetString());

        var broken = await Ask("argus/query/preview", new { node.NodeId, Sha256 = node.Sha("misc/broken.jpg") });
        Assert.Equal("The image could not be decoded.", broken.GetProperty("Error").GetString());
    }

    [Fact]
    public async Task SidecarsCommandRewritesAMissingSidecar()
    {
        var exif = node.Sha("2024/trip/exif.jpg");
        // The tag gives exif.jpg content to write once its sidecar is deleted.
        await Ask("argus/command/tags", new { node.NodeId, Sha256 = exif, Tags = new[] { "sun" } });
        var sidecar = node.Root.Full("2024/trip/exif.jpg.xmp");
        File.Delete(sidecar);

        var answer = await Ask("argus/command/sidecars", new { node.NodeId });
        // At least one, since other photos may also need a sidecar written.
        Assert.True(answer.GetProperty("Written").GetInt32() >= 1);
        Assert.Contains("<rdf:li>sun</rdf:li>", File.ReadAllText(sidecar));
    }

    [Fact]
    public async Task FolderTagsReachEveryPhotoUnderTheFolderWhichFolderCountCounts()
    {
        // "/misc/" with slashes on both ends still matches misc, whose two photos, broken.jpg and
        // red.png, each get the tag and a sidecar.
        var answer = await Ask("argus/command/folder-tags",
            new { node.NodeId, FolderPath = "/misc/", AddTags = new[] { "colours" }, Title = (string?)null, Description = (string?)null, Rating = 2 });
        Assert.Equal((2, 2, true), (answer.GetProperty("PhotosAffected").GetInt32(), answer.GetProperty("SidecarsWritten").GetInt32(),
            answer.GetProperty("Ok").GetBoolean()));
        Assert.Equal(["misc/broken.jpg", "misc/red.png"], await ListAsync(new[] { "colours" }));

        // "2024" without slashes counts three photos, including the two in its trip subfolder.
        var count = await Ask("argus/query/folder-count", new { node.NodeId, FolderPath = "2024" });
        Assert.Equal(3, count.GetProperty("Count").GetInt32());
    }

    [Fact]
    public async Task TagListCountsEachTagsPhotos()
    {
        // The raw .dng takes tags as well, and its tag counts toward the total.
        await Ask("argus/command/tags", new { node.NodeId, Sha256 = node.Sha("raw/shot.dng"), Tags = new[] { "counted" } });
        await Ask("argus/command/tags", new { node.NodeId, Sha256 = node.Sha("misc/broken.jpg"), Tags = new[] { "counted", "other" } });

        var answer = await Ask("argus/query/tags", new { node.NodeId });
        var counted = answer.GetProperty("Tags").EnumerateArray().Single(t => t.GetProperty("Tag").GetString() == "counted");
        // Two: the .dng and broken.jpg; no other test uses this tag.
        Assert.Equal(2, counted.GetProperty("Count").GetInt32());
    }

    [Fact]
    public async Task RequestForAnotherNodeGetsNoAnswer()
    {
        var strangerId = Guid.NewGuid().ToString();
        // A request with a random NodeId that no node owns.
        await node.Hub.SendAsync("argus/query/tags", new { NodeId = Guid.NewGuid() }, strangerId);
        // Sent afterwards, so its answer arrives only once the node has handled the earlier
        // request.
        await Ask("argus/query/tags", new { node.NodeId });

        // Received topics have the hub key stripped, so answers start with "response/".
        Assert.DoesNotContain(node.Hub.Received, m => m.Topic.StartsWith("response/") && m.Body.GetProperty("MessageId").GetString() == strangerId);
    }
}

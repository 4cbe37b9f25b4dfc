/*
 * Scan tests that run the node's own entry point on a temp root and then read the inventory
 * through a separate container on the same root.
 */
using System.Security.Cryptography;
using Argus.Core.Messaging;
using Argus.Node.Storage;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Argus.Node.Tests;

public sealed class ScanTests : IDisposable
{
    private readonly PhotoRoot _root = new();

    public void Dispose() => _root.Dispose();

    [Fact]
    public void FirstScanIndexesNewFilesWithHashesExifAndThumbnails()
    {
        var photo = _root.AddExifPhoto("2024/exif.jpg");
        _root.AddImage("misc/wide.png", 600, 300);
        // The .txt file is not indexed; only the two images are listed.
        _root.AddBytes("misc/notes.txt", [1, 2, 3]);

        Node.Run(_root.Args());

        using var services = _root.Services();
        var items = services.GetRequiredService<IFileRepository>().GetPage(0, 10);
        Assert.Equal(["2024/exif.jpg", "misc/wide.png"], items.Select(i => i.RelativePath));
        var exif = items[0];
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(photo))), exif.Sha256);
        // The EXIF photo yields its date, camera and 96×64 size.
        Assert.Equal((new DateTime(2024, 7, 14, 10, 30, 0), "Canon EOS R5", 96, 64),
            (exif.DateTaken, exif.Camera, exif.Width, exif.Height));
        // Latitude and longitude are compared to six decimal places.
        Assert.Equal(54.3, exif.Latitude!.Value, 6);
        Assert.Equal(10.1, exif.Longitude!.Value, 6);

        var thumbnails = services.GetRequiredService<IThumbnailRepository>()
            .GetByHashes(items.Select(i => i.Sha256!).ToList());
        var wide = Assert.Single(thumbnails, t => t.Sha256 == items[1].Sha256);
        // A 600×300 PNG gives a 256×128 WebP thumbnail: the long side becomes 256 and the 2:1
        // ratio is kept.
        Assert.Equal(("image/webp", 256, 128), (wide.ContentType, wide.Width, wide.Height));
        Assert.Equal("WEBP"u8.ToArray(), wide.Bytes[8..12]);
        Assert.Equal(2, thumbnails.Count);
    }

    [Fact]
    public void RescanCountsUnchangedModifiedAndRemoved()
    {
        _root.AddImage("a.jpg");
        var modified = _root.AddImage("b.jpg");
        var removed = _root.AddImage("c.png");
        Node.Run(_root.Args());

        // Appending changes the size, so the next scan treats b.jpg as modified.
        File.AppendAllText(modified, "edited");
        File.Delete(removed);
        _root.AddImage("d.jpg");
        Node.Run(_root.Args());

        using var services = _root.Services();
        using var db = services.GetRequiredService<IInventoryConnectionFactory>().Open();
        var run = db.QuerySingle<(int Status, int Seen, int Added, int Modified, int Removed, int Unchanged)>(
            "SELECT status, files_seen, files_added, files_modified, files_removed, files_unchanged FROM scan_runs ORDER BY id DESC LIMIT 1;");
        // Status 1; seen 3 (a, b, d), added 1 (d), modified 1 (b), removed 1 (c), unchanged 1 (a).
        Assert.Equal((1, 3, 1, 1, 1, 1), run);
        var items = services.GetRequiredService<IFileRepository>().GetPage(0, 10, sort: GallerySort.NameAscending);
        Assert.Equal(["a.jpg", "b.jpg", "d.jpg"], items.Select(i => i.RelativePath));
        // The modified file's hash is recomputed from its new bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(modified))), items[1].Sha256);
    }

    [Fact]
    public void SecondNodeOnTheSameInventoryIsRefused()
    {
        _root.AddImage("a.jpg");
        using var services = _root.Services();
        services.GetRequiredService<IInventoryLock>().Acquire();

        Node.Run(_root.Args());

        // Migrating here lets the count query run whether or not the refused run created tables.
        services.GetRequiredService<SchemaMigrator>().Migrate();
        Assert.Equal(0, services.GetRequiredService<IFileRepository>().CountPresent());
    }
}

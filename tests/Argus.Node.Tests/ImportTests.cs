/*
 * Import tests on a temp root: a rescan leaves unread a sidecar added beside an unchanged photo,
 * while the import command reads it, and import changes nothing while another holder has the
 * inventory lock.
 */
using Argus.Node.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Argus.Node.Tests;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// An XMP sidecar with two subject tags, a title and rating 5.
    /// </summary>
    private const string ForeignSidecar = """
        <x:xmpmeta xmlns:x="adobe:ns:meta/">
         <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
          <rdf:Description rdf:about="" xmlns:dc="http://purl.org/dc/elements/1.1/"
              xmlns:xmp="http://ns.adobe.com/xap/1.0/" xmp:Rating="5">
           <dc:subject><rdf:Bag><rdf:li>trees</rdf:li><rdf:li>autumn</rdf:li></rdf:Bag></dc:subject>
           <dc:title><rdf:Alt><rdf:li xml:lang="x-default">Woods</rdf:li></rdf:Alt></dc:title>
          </rdf:Description>
         </rdf:RDF>
        </x:xmpmeta>
        """;

    private readonly PhotoRoot _root = new();

    public void Dispose() => _root.Dispose();

    [Fact]
    public void ImportReadsTheSidecarOfAnUnchangedPhotoThatARescanLeaves()
    {
        var photo = _root.AddImage("trip/photo.jpg");
        Node.Run(_root.Args());
        File.WriteAllText(photo + ".xmp", ForeignSidecar);

        Node.Run(_root.Args());
        using var services = _root.Services();
        var files = services.GetRequiredService<IFileRepository>();
        // After the rescan the unchanged photo still has no tags.
        Assert.Null(Assert.Single(files.GetPage(0, 10)).Tags);

        Node.Run(["import", .. _root.Args()]);
        var item = Assert.Single(files.GetPage(0, 10));
        // Tags come back sorted, though the sidecar lists "trees" first.
        Assert.Equal(["autumn", "trees"], item.Tags);
        Assert.Equal(("Woods", 5), (item.Title, item.Rating));
    }

    [Fact]
    public void ImportIsRefusedWhileAnotherNodeHoldsTheInventory()
    {
        var photo = _root.AddImage("photo.jpg");
        Node.Run(_root.Args());
        File.WriteAllText(photo + ".xmp", ForeignSidecar);
        using var services = _root.Services();
        // The lock taken through this second container stays held while the node runs.
        services.GetRequiredService<IInventoryLock>().Acquire();

        Node.Run(["import", .. _root.Args()]);

        // The refused import read no sidecar, so Tags stays null.
        Assert.Null(Assert.Single(services.GetRequiredService<IFileRepository>().GetPage(0, 10)).Tags);
    }
}

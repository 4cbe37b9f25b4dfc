namespace Argus.Node.Scanning;

/// <summary>Copies the node's picked files to a folder and reports what happened.</summary>
public interface IPickExportService
{
    /// <param name="targetPath">
    /// Where to copy, overriding <c>NodeOptions.ExportPath</c> for this run (e.g. a phone's
    /// photo library shared over UNC, chosen per export from the Mobile App). Empty ⇒ the
    /// configured export folder (default: <c>_ArgusExport</c> under the node root).
    /// </param>
    PickExportResult ExportPicks(string? targetPath = null);
}

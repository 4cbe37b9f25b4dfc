using Argus.Node.Configuration;
using Argus.Node.Storage;

namespace Argus.Node.Scanning;

/// <summary>Ergebnis eines Pick-Exports.</summary>
public readonly record struct PickExportResult(int Copied, int Skipped, int Failed, string TargetPath, int AlreadyPresent = 0);

/// <summary>
/// Kopiert alle als Favorit markierten Fotos in ein Zielverzeichnis.
///
/// Struktur wird erhalten: der relative Pfad bleibt unter dem Ziel-Verzeichnis erhalten, damit
/// Herkunft und Abzug zuordenbar bleiben.
///
/// Bereits vorhandene Dateien werden nie überschrieben und als «AlreadyPresent» gezählt; weicht
/// ihre Größe ab, wird zusätzlich gewarnt. Quellen werden nur kopiert, nie verschoben oder verändert.
/// </summary>
public sealed class PickExportService : IPickExportService
{
    private readonly IPickRepository _pickRepository;
    private readonly ILogger<PickExportService> _logger;
    private readonly NodeOptions _options;

    public PickExportService(IOptions<NodeOptions> options, IPickRepository pickRepository, ILogger<PickExportService> logger)
    {
        _pickRepository = pickRepository;
        _logger = logger;
        _options = options.Value;
    }

    public PickExportResult ExportPicks(string? targetPath = null)
    {
        // Without a target, each run gets a fresh folder stamped with local time to the second, so
        // two runs in the same second share one folder.
        var target = string.IsNullOrWhiteSpace(targetPath)
            ? Path.Combine(DefaultExportDirectory(), $"picks-{DateTime.Now:yyyyMMdd-HHmmss}")
            : ValidateTarget(targetPath.Trim());

        // When nothing is picked, no directory is created, but the computed target is still
        // returned.
        var picks = _pickRepository.GetPickedFiles();
        if (picks.Count == 0)
        {
            return new PickExportResult(0, 0, 0, target);
        }

        Directory.CreateDirectory(target);
        _logger.LogInformation("Exporting {Count} picked photos to {Target}...", picks.Count, target);

        var copied = 0;
        var skipped = 0;
        var failed = 0;
        var alreadyPresent = 0;

        foreach (var pick in picks)
        {
            // Stored relative paths use '/' and are converted to the local separator before being
            // combined with the root and the target.
            var relative = pick.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            var source = Path.Combine(_options.RootPath, relative);
            var destination = Path.Combine(target, relative);

            try
            {
                if (!File.Exists(source))
                {
                    skipped++; // Quelle fehlt.
                    continue;
                }

                // An existing file is never replaced. A size mismatch only adds a warning, and the
                // file is still counted as present rather than failed.
                if (File.Exists(destination))
                {
                    // Ziel existiert bereits — nie überschreiben, zählt als «AlreadyPresent».
                    // Abweichende Größe wird zusätzlich gemeldet.
                    if (new FileInfo(destination).Length != new FileInfo(source).Length)
                    {
                        _logger.LogWarning(
                            "Not exporting {Path}: a different file already exists at {Dest}.",
                            pick.RelativePath,
                            destination);
                    }

                    alreadyPresent++;
                    continue;
                }

                // Subfolders are created per file so the source layout is mirrored under the
                // target.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite is false, so if a file appears between the existence check and the
                // copy, the copy throws and is counted as failed.
                File.Copy(source, destination, overwrite: false); // Ausgangslage bleibt erhalten — Copy immer.
                copied++;
            }
            catch (Exception exception)
            {
                failed++;
                _logger.LogWarning(exception, "Failed to export {Path}.", pick.RelativePath);
            }
        }

        _logger.LogInformation(
            "Export done: {Copied} copied, {Present} already there, {Skipped} skipped, {Failed} failed → {Target}",
            copied, alreadyPresent, skipped, failed, target);
        return new PickExportResult(copied, skipped, failed, target, alreadyPresent);
    }

    /// <summary>Ziel, falls keines angegeben wurde — der konfigurierte ExportPath, sonst ein Ordner unter dem Foto-Stamm.</summary>
    private string DefaultExportDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_options.ExportPath))
        {
            return _options.ExportPath;
        }

        return Path.Combine(_options.RootPath, "_ArgusExport");
    }

    /// <summary>Prüft, ob ein angegebenes Ziel vollständig qualifiziert ist.</summary>
    private static string ValidateTarget(string targetPath)
    {
        // Relative paths are rejected because they would resolve against the process's working
        // directory, not the location the user means.
        if (!Path.IsPathFullyQualified(targetPath))
        {
            throw new ArgumentException(
                $"'{targetPath}' is not a full path. Enter it the way the computer holding the photos sees it, e.g. D:\\Favourites or \\\\NAS\\Photos\\Favourites.");
        }

        return Path.GetFullPath(targetPath); // Pfad normalisieren.
    }
}

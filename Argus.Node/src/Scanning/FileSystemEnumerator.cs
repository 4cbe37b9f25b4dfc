/*
 * Walks a directory tree below a root and lazily yields one CandidateFile per accepted file. Each
 * candidate carries its path relative to the root, its size, its modification time cut to whole
 * seconds, its lowercase extension and an XMP-sidecar flag. Excluded directory names are never
 * descended into, and unwanted extensions are dropped before any FileInfo is built. Directories or
 * files that cannot be read are logged and skipped. Because the method is an iterator, nothing
 * runs, not even cancellation checks, until the caller enumerates it.
 */
using Argus.Node.Configuration;

namespace Argus.Node.Scanning;

/// <summary>
/// Tiefen-Durchlauf mit vorgezogenen Filtern — ausgeschlossene Verzeichnisse und nicht erwünschte
/// Dateiendungen werden nie erst erfasst und dann verworfen, sondern gar nicht erst aufgenommen.
/// </summary>
public sealed class FileSystemEnumerator : IFileSystemEnumerator
{
    private readonly ILogger<FileSystemEnumerator> _logger;
    private readonly NodeOptions _options;

    public FileSystemEnumerator(IOptions<NodeOptions> options, ILogger<FileSystemEnumerator> logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    public IEnumerable<CandidateFile> Enumerate(string rootPath, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(rootPath);
        // A stack gives depth-first order; subdirectories pushed later are popped first, so
        // siblings come out in reverse of the listing order.
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            // Checked once per directory, not per file.
            cancellationToken.ThrowIfCancellationRequested();

            var dir = pending.Pop();
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(dir);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _logger.LogWarning(ex, "Skipped directory: {Dir}", dir);
                continue;
            }

            // All file names of the directory are gathered before any file is yielded, so
            // HasXmpSidecar finds a sidecar wherever it appears in the listing.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();

            foreach (var entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    var name = Path.GetFileName(entry);
                    // Matched against the bare folder name, so an excluded name is skipped at
                    // every depth.
                    if (!_options.ExcludeDirectories.Contains(name))
                    {
                        pending.Push(entry);
                    }
                }
                else
                {
                    fileNames.Add(Path.GetFileName(entry));
                    files.Add(entry);
                }
            }

            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                // ".JPG" becomes "jpg"; a file without an extension, or ending in a bare dot, gets
                // the empty string.
                var kind = extension.Length > 1 ? extension[1..].ToLowerInvariant() : "";

                // An empty Extensions set lets every file through.
                if (_options.Extensions.Count > 0 && !_options.Extensions.Contains(kind))
                {
                    continue;
                }

                CandidateFile candidate;
                try
                {
                    var info = new FileInfo(file);
                    var relativePath = Path.GetRelativePath(root, file).Replace('\\', '/');
                    candidate = new CandidateFile(
                        FullPath: file,
                        RelativePath: relativePath,
                        Size: info.Length,
                        ModifiedUtc: TruncateToSeconds(info.LastWriteTimeUtc),
                        FileType: kind,
                        HasXmp: HasXmpSidecar(file, fileNames));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "Skipped file: {File}", file);
                    continue;
                }

                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause.
                yield return candidate;
            }
        }
    }

    /// <summary>XMP-Sidecar-Erkennung ohne weiteren I/O — foto.raw.xmp und foto.xmp.</summary>
    private static bool HasXmpSidecar(string file, HashSet<string> dirFileNames)
    {
        // For "IMG_1.CR2", both "IMG_1.CR2.xmp" and "IMG_1.xmp" count as sidecars, compared
        // case-insensitively through the set.
        var fileName = Path.GetFileName(file);

        if (dirFileNames.Contains(fileName + ".xmp"))
        {
            return true;
        }

        var stem = Path.GetFileNameWithoutExtension(file);
        return dirFileNames.Contains(stem + ".xmp");
    }

    /// <summary>
    /// Drops sub-second ticks and keeps the Kind: 12:00:05.7 becomes 12:00:05.
    /// </summary>
    private static DateTime TruncateToSeconds(DateTime value)
        => new(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), value.Kind);
}

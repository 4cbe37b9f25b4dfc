using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Argus.Node.Configuration;
using Argus.Node.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Argus.Node.Scanning;

/// <summary>
/// Writes and reads XMP sidecars.
/// <para>
/// A hash of each written sidecar's payload is recorded per path in the sidecar state
/// repository. A photo whose payload still matches and whose sidecar still exists is
/// skipped. Per-file failures are logged and counted, never fatal.
/// </para>
/// </summary>
public sealed class SidecarService(
    IOptions<NodeOptions> options,
    ITagRepository tagRepository,
    IFileRepository fileRepository,
    ISidecarStateRepository stateRepository,
    ILogger<SidecarService> logger) : ISidecarService
{
    private readonly NodeOptions _options = options.Value;

    /// <summary>
    /// Grace added to a recorded write time when deciding whether a sidecar is still
    /// the one this service wrote.
    /// </summary>
    private static readonly TimeSpan MTimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Writes sidecars for every annotated file.
    /// </summary>
    public SidecarWriteResult WriteAll()
    {
        if (_options.SidecarMode == SidecarMode.None)
        {
            logger.LogInformation("Sidecar write-back skipped — SidecarMode is None.");
            return new SidecarWriteResult(0, 0, 0);
        }

        var annotated = tagRepository.GetAnnotatedFiles(null);
        if (annotated.Count == 0)
            return new SidecarWriteResult(0, 0, 0);

        logger.LogInformation("Writing XMP sidecars for {Count} files...", annotated.Count);
        var result = Write(annotated);
        logger.LogInformation("Sidecar write-back done: {Written} written, {Skipped} unchanged, {Failed} failed.",
            result.Written, result.Skipped, result.Failed);
        return result;
    }

    public string SidecarPathFor(string fullPath) => fullPath + ".xmp";

    /// <summary>
    /// Incremental write for one photo, identified by content hash. If the photo no
    /// longer has any annotated file, the sidecars this service wrote for it are removed
    /// instead.
    /// </summary>
    public SidecarWriteResult WriteFor(string sha256)
    {
        if (_options.SidecarMode == SidecarMode.None)
            return new SidecarWriteResult(0, 0, 0);

        var annotated = tagRepository.GetAnnotatedFiles(sha256);
        // An empty result means the photo lost its annotations, so its own sidecars are removed
        // rather than nothing being done.
        return annotated.Count > 0 ? Write(annotated) : RemoveFor(sha256);
    }

    /// <summary>
    /// Incremental write for a set of photos identified by content hash.
    /// </summary>
    public SidecarWriteResult WriteForMany(IReadOnlyList<string> sha256s)
    {
        if (_options.SidecarMode == SidecarMode.None || sha256s.Count == 0)
            return new SidecarWriteResult(0, 0, 0);

        // Ordinal, so a hash differing only in letter case from the stored one is not matched.
        var wanted = new HashSet<string>(sha256s, StringComparer.Ordinal);
        // All annotated files are loaded and filtered here; a hash in the list with no annotated
        // file gets no write and, unlike WriteFor, no removal either.
        var annotated = tagRepository.GetAnnotatedFiles(null)
            .Where(f => wanted.Contains(f.Sha256))
            .ToList();
        logger.LogInformation("Writing sidecars for {Files} file(s) across {Photos} photo(s)...",
            annotated.Count, sha256s.Count);
        return Write(annotated);
    }

    /// <summary>
    /// Removes the sidecars this service wrote beside the files of a photo that no longer
    /// carries annotations. Only a path recorded in the sidecar state is eligible, so a
    /// sidecar written by another tool is never removed.
    /// </summary>
    private SidecarWriteResult RemoveFor(string sha256)
    {
        var removed = 0;
        var failed = 0;
        foreach (var relativePath in fileRepository.GetPathsForHash(sha256))
        {
            // Relative paths are stored with '/' and converted to the platform separator before
            // joining to the root.
            var sidecarPath = SidecarPathFor(Path.Combine(
                _options.RootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));

            // Only remove what this service itself wrote.
            if (stateRepository.Get(relativePath) is null || !File.Exists(sidecarPath))
                continue;

            try
            {
                // The sidecar is deleted before its state entry is forgotten; if the delete
                // throws, the entry stays and a later call can retry.
                File.Delete(sidecarPath);
                stateRepository.Forget(relativePath);
                removed++;
                logger.LogDebug("Removed stale sidecar {Path}.", sidecarPath);
            }
            catch (Exception ex)
            {
                failed++;
                logger.LogWarning(ex, "Failed to remove sidecar for {Path}.", relativePath);
            }
        }
        // Removals are reported in the Written slot of the result.
        return new SidecarWriteResult(removed, 0, failed);
    }

    private SidecarWriteResult Write(IReadOnlyList<AnnotatedFile> annotated)
    {
        // States are read once up front; records made during this loop are not seen by later files
        // in the same batch.
        var states = stateRepository.GetAll();
        var written = 0;
        var skipped = 0;
        var failed = 0;

        foreach (var file in annotated)
        {
            var relativePath = file.RelativePath;
            var fullPath = Path.Combine(_options.RootPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            var sidecarPath = SidecarPathFor(fullPath);
            // Computed before the try, so an exception here escapes the loop instead of being
            // counted as a failure.
            var payloadHash = PayloadHash(file);

            try
            {
                // The photo is gone from disk: nothing to write beside it.
                if (!File.Exists(fullPath))
                {
                    skipped++;
                    continue;
                }

                // Idempotent: the payload is unchanged and the sidecar is still there.
                if (states.TryGetValue(relativePath, out var stored)
                    && stored.PayloadHash == payloadHash
                    && File.Exists(sidecarPath))
                {
                    skipped++;
                    continue;
                }

                var document = XmpSidecar.Build(file.Tags, file.Title, file.Description, file.Rating,
                    file.Sha256, DateTime.UtcNow);
                WriteAtomic(sidecarPath, document);
                // The recorded time is the file's own mtime after the move, which IsOwnOutput
                // later compares against; recording the clock time instead could misjudge the
                // file.
                stateRepository.Record(relativePath, File.GetLastWriteTimeUtc(sidecarPath), payloadHash);
                written++;
            }
            catch (Exception ex)
            {
                failed++;
                logger.LogWarning(ex, "Failed to write sidecar for {Path}.", relativePath);
            }
        }

        return new SidecarWriteResult(written, skipped, failed);
    }

    /// <summary>
    /// Imports the sidecar found beside a photo: adds its tags and adopts its title,
    /// description and rating where the photo has none yet. A sidecar this service wrote
    /// itself is skipped. Returns whether sidecar metadata was imported.
    /// </summary>
    public bool Import(string relativePath, string sha256)
    {
        var fullPath = Path.Combine(_options.RootPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var sidecarPath = FindSidecar(fullPath);
        if (sidecarPath is null)
            return false;

        // Checked before parsing so this service's own output is never read back as outside
        // metadata.
        if (IsOwnOutput(relativePath, sidecarPath))
            return false;

        var parsed = XmpSidecar.ReadFile(sidecarPath);
        if (parsed is null || parsed.IsEmpty)
            return false;

        var now = DateTime.UtcNow;
        if (parsed.Tags.Count > 0)
            tagRepository.AddTags(sha256, parsed.Tags, now);

        // A field the photo already has wins; an empty one adopts the sidecar's value.
        var existing = tagRepository.GetAnnotationsForMany([sha256]).GetValueOrDefault(sha256);
        // A null existing annotation means every field comes from the sidecar.
        var title = existing?.Title ?? parsed.Title;
        var description = existing?.Description ?? parsed.Description;
        var rating = existing?.Rating ?? parsed.Rating;
        // Written only when a field was adopted from the sidecar, so an import that changes
        // nothing leaves the annotation untouched.
        if (title != existing?.Title || description != existing?.Description || rating != existing?.Rating)
            tagRepository.SetAnnotation(sha256, title, description, rating, now);

        logger.LogDebug("Imported sidecar metadata for {Path} ({Tags} tags).", relativePath, parsed.Tags.Count);
        return true;
    }

    private static string? FindSidecar(string fullPath)
    {
        var canonical = fullPath + ".xmp";
        if (File.Exists(canonical))
            return canonical;

        // Common drift: photo.jpg paired with photo.xmp.
        var alternate = Path.ChangeExtension(fullPath, ".xmp");
        // ChangeExtension returns null only for a null path; a path without an extension yields
        // "name.xmp".
        return alternate is not null && File.Exists(alternate) ? alternate : null;
    }

    /// <summary>
    /// True if this sidecar is one this service itself wrote: a write is recorded for the
    /// path and the sidecar's mtime is no later than that write plus
    /// <see cref="MTimeTolerance"/>. A later rewrite by another tool bumps the mtime and
    /// is imported normally.
    /// </summary>
    private bool IsOwnOutput(string relativePath, string sidecarPath)
    {
        if (stateRepository.Get(relativePath) is not { } stored)
            return false;

        try
        {
            // Example: a write recorded at 10:00:00 covers mtimes up to 10:00:02, absorbing coarse
            // filesystem timestamps; a sidecar changed within that window is still treated as this
            // service's own output.
            return File.GetLastWriteTimeUtc(sidecarPath) <= stored.WrittenUtc + MTimeTolerance;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Atomic write: render to a unique temp file beside the target, then move it
    /// into place over the existing sidecar (File.Move overwrites). A crash never leaves a
    /// truncated sidecar. The temp name is <c>.</c>-prefixed.</summary>
    private static void WriteAtomic(string target, System.Xml.Linq.XDocument document)
    {
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);

        // The temp file sits in the same directory as the target so the move is a rename on one
        // volume.
        var temp = Path.Combine(directory, $".argus-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails instead of overwriting if the random name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                document.Save(stream);
            }
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // Cleanup failure is swallowed so the original exception is what propagates.
            try { File.Delete(temp); } catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>Hash of the sidecar payload fields, used to skip unchanged re-writes. Tags
    /// are sorted so the result is stable regardless of enumeration order.</summary>
    private static string PayloadHash(AnnotatedFile file)
    {
        var payload = JsonSerializer.Serialize(new
        {
            Tags = file.Tags.OrderBy(t => t, StringComparer.Ordinal).ToList(),
            file.Title,
            file.Description,
            file.Rating,
        });
        // Hex of a SHA-256 digest: always 64 uppercase characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }
}

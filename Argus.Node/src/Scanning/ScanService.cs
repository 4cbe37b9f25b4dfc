/*
 * Runs one scan of the configured root and returns its counts. It opens a scan run, then streams
 * the enumerator's candidates and keeps only those not indexed as present with the same size and
 * modification time. Those files are hashed, EXIF-read and optionally previewed in parallel
 * chunks, and each chunk is written to the repositories before the next starts. Indexed present
 * paths that the walk did not see are then marked removed, and two backfill passes cover previews
 * and sidecars for files the loop skipped. Status, progress, thumbnail and completion events go
 * through the publisher, and the run row is closed in a finally block on every exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Argus.Core.Messaging;
using Argus.Core.Models;
using Argus.Node.Configuration;
using Argus.Node.Messaging;
using Argus.Node.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Argus.Node.Scanning;

/// <summary>
/// Orchestrates a full catalog scan of the mounted archive:
/// walk the tree, reconcile against the persisted index, hash new/changed
/// files in parallel batches, then publish an event back to the HQ.
/// </summary>
public sealed class ScanService : IScanService
{
    /// <summary>
    /// Compared with the value returned by Interlocked.Increment, which differs for each file, so
    /// exactly one worker publishes at each multiple of 500 even when workers finish out of order.
    /// </summary>
    private const int ProgressPublishEvery = 500;
    private readonly NodeOptions _options;
    private readonly INodeRepository _nodes;
    private readonly IFileRepository _files;
    private readonly IScanRunRepository _runs;
    private readonly IFileSystemEnumerator _enumerator;
    private readonly IFileHasher _hasher;
    private readonly IExifReader _exifReader;
    private readonly IThumbnailGenerator _thumbnails;
    private readonly IThumbnailRepository _thumbnailRepository;
    private readonly INodeEventPublisher _eventPublisher;
    private readonly ISidecarService _sidecars;
    private readonly ILogger<ScanService> _logger;

    public ScanService(
        IOptions<NodeOptions> options,
        INodeRepository nodeRepository,
        IFileRepository fileRepository,
        IScanRunRepository scanRunRepository,
        IFileSystemEnumerator enumerator,
        IFileHasher hasher,
        IExifReader exifReader,
        IThumbnailGenerator thumbnailGenerator,
        IThumbnailRepository thumbnailRepository,
        INodeEventPublisher eventPublisher,
        ISidecarService sidecarService,
        ILogger<ScanService> logger)
    {
        // The option values are read once here and used by every scan this instance runs.
        _options = options.Value;
        _nodes = nodeRepository;
        _files = fileRepository;
        _runs = scanRunRepository;
        _enumerator = enumerator;
        _hasher = hasher;
        _exifReader = exifReader;
        _thumbnails = thumbnailGenerator;
        _thumbnailRepository = thumbnailRepository;
        _eventPublisher = eventPublisher;
        _sidecars = sidecarService;
        _logger = logger;
    }

    // ProgressPublishEvery is how often ("every N files") a scan publishes a
    // scan progress event to HQ. CommitBatchSize is how many results
    // are held before they are written back to the index.
    private const int CommitBatchSize = 500;

    /// <summary>
    /// Throws DirectoryNotFoundException before any run row exists when the root is missing.
    /// Otherwise any failure or cancellation is recorded on the run and then rethrown.
    /// </summary>
    public async Task<ScanResult> ScanAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.RootPath) || !Directory.Exists(_options.RootPath))
        {
            throw new DirectoryNotFoundException($"Configured RootPath does not exist: '{_options.RootPath}'");
        }

        var stopwatch = Stopwatch.StartNew();
        // One timestamp is shared by the interrupted-run cleanup, the new run, every record's
        // LastScannedUtc and MarkRemoved, so all rows touched by one scan carry the same value.
        var scanTimestamp = DateTime.UtcNow;

        // Only the node's name and id are used below, and only for logging.
        var node = _nodes.GetOrCreate(_options.Name, _options.RootPath, _options.TenantId);
        _logger.LogInformation("Scan started | node {NodeName} ({NodeId}) | root {Root}",
            node.Name, node.Id, _options.RootPath);

        // A previous process that crashed or was killed mid-scan leaves rows
        // stuck at "running" forever. Fail them over before starting fresh.
        var abandoned = _runs.FailInterruptedRuns(scanTimestamp);
        if (abandoned > 0)
        {
            _logger.LogInformation("Marked {Count} interrupted scan run(s) as failed.", abandoned);
        }

        // Started after the cleanup, so the new row cannot be among the runs it fails.
        var run = _runs.Start(scanTimestamp);

        try
        {
            // Inside the try, so a failed publish still reaches the catch blocks and the run is
            // still completed in finally.
            await _eventPublisher.PublishStatusAsync(NodeState.Scanning, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // ── Phase 1: walk the tree & reconcile against the index ──────────
            var snapshot = _files.GetIndexSnapshot();
            _logger.LogInformation("Walking directory tree under {Root}...", _options.RootPath);
            // Ordinal comparison, so paths differing only in letter case count as separate files.
            // This set later decides which indexed paths were removed.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var workItems = new List<CandidateFile>();
            var unchanged = 0;

            // Stream the walk instead of materializing every candidate up
            // front. Unchanged files are classified and discarded on the spot;
            // only hash-worthy candidates are kept.
            foreach (var candidate in _enumerator.Enumerate(_options.RootPath, cancellationToken))
            {
                seen.Add(candidate.RelativePath);
                if (seen.Count % 2000 == 0)
                {
                    _logger.LogInformation("Walking... {Seen} files found so far", seen.Count);
                }

                // Only size and modification time are compared; content is never re-hashed for
                // this test. A row marked Removed with matching values still falls through, so a
                // restored file is re-hashed and counted as added.
                if (snapshot.TryGetValue(candidate.RelativePath, out var known) &&
                    known.State == FileState.Present &&
                    known.Size == candidate.Size &&
                    known.ModifiedUtc == candidate.ModifiedUtc)
                {
                    unchanged++;
                    continue;
                }

                workItems.Add(candidate);
            }

            // Everything we knew about that we didn't see this walk → removed.
            var removedPaths = snapshot
                .Where(kvp => kvp.Value.State == FileState.Present && !seen.Contains(kvp.Key))
                .Select(kvp => kvp.Key)
                .ToList();

            // Added means no row or a Removed row, and every other work item counts as modified.
            // Example: 10 work items, 3 unknown paths and 1 previously Removed give added 4 and
            // modified 6.
            var added = workItems.Count(c => !snapshot.TryGetValue(c.RelativePath, out var o) || o.State == FileState.Removed);
            var modified = workItems.Count - added;

            _logger.LogInformation(
                "Reconciliation done | {Total} files seen | {Unchanged} unchanged | {Added} new | {Modified} changed | {Removed} removed | hashing {Work} files...",
                seen.Count, unchanged, added, modified, removedPaths.Count, workItems.Count);

            // ── Phase 2: hash in parallel batches, write back as we go ────────
            long bytesHashed = 0;
            // These counters are shared by the parallel workers and changed only through
            // Interlocked calls. lastReportTicks holds the hash stopwatch's ticks at the last
            // progress log line.
            var processed = 0;
            int thumbnailsTotal = 0;
            var sidecarsImported = 0;
            var hashStopwatch = Stopwatch.StartNew();
            long lastReportTicks = 0;

            // When the token is cancelled, ForEachAsync throws OperationCanceledException, which
            // lands in the cancellation catch below.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = _options.EffectiveConcurrency,
                CancellationToken = cancellationToken,
            };

            // Each chunk of up to 500 is fully processed and then written before the next begins,
            // so chunks already written stay in the index if a later chunk fails.
            foreach (var batch in workItems.Chunk(CommitBatchSize))
            {
                // Also needed between chunks because the sidecar import loop below does not
                // observe the token.
                cancellationToken.ThrowIfCancellationRequested();
                // Fresh thread-safe bags per chunk; their order follows worker completion, not the
                // walk.
                var records = new ConcurrentBag<FileRecord>();
                var thumbnails = new ConcurrentBag<ThumbnailRecord>();
                var sidecars = new ConcurrentBag<(string RelativePath, string Sha256)>();

                await Parallel.ForEachAsync(batch, parallelOptions, async (candidate, token) =>
                {
                    // Exceptions from the hasher, EXIF reader, generator or publisher are not
                    // caught in this lambda, so they end the parallel loop and send the scan to
                    // the general catch.
                    var sha = await _hasher.ComputeSha256Async(candidate.FullPath, token).ConfigureAwait(false);
                    var exif = _exifReader.Read(candidate.FullPath);

                    records.Add(new FileRecord
                    {
                        RelativePath    = candidate.RelativePath,
                        Size            = candidate.Size,
                        ModifiedUtc     = candidate.ModifiedUtc,
                        Sha256          = sha,
                        ExifDateTaken   = exif.DateTaken,
                        ExifCamera      = exif.Camera,
                        ExifLens        = exif.Lens,
                        Width           = exif.Width,
                        Height          = exif.Height,
                        Latitude        = exif.Latitude,
                        Longitude       = exif.Longitude,
                        FileType        = candidate.FileType,
                        HasXmp          = candidate.HasXmp,
                        State           = FileState.Present,
                        LastScannedUtc  = scanTimestamp,
                    });

                    // Preview generation — queued on the same parallel pass as
                    // hashing/EXIF so it scales with the same concurrency knob.
                    if (_options.GenerateThumbnails && _thumbnails.CanHandle(candidate.FileType))
                    {
                        // A null result means no preview for this file; the record above is kept
                        // either way.
                        if (_thumbnails.Generate(candidate.FullPath) is { } thumb)
                        {
                            // Stored against the content hash rather than the path.
                            thumbnails.Add(new ThumbnailRecord
                            {
                                Sha256      = sha,
                                ContentType = thumb.ContentType,
                                Width       = thumb.Width,
                                Height      = thumb.Height,
                                Bytes       = thumb.Bytes,
                                CreatedUtc  = DateTime.UtcNow,
                            });
                            Interlocked.Increment(ref thumbnailsTotal);

                            // Also push the preview to HQ.
                            await _eventPublisher.PublishThumbnailAsync(
                                candidate.RelativePath, sha, thumb.ContentType,
                                thumb.Bytes, thumb.Width, thumb.Height, token).ConfigureAwait(false);
                        }
                    }

                    // Collected here, imported after the sequential write-back
                    // rather than on the hashing workers.
                    if (_options.ImportSidecars && candidate.HasXmp && !string.IsNullOrEmpty(sha))
                    {
                        sidecars.Add((candidate.RelativePath, sha));
                    }

                    // Bytes are added only after hashing succeeded, so the total covers files
                    // actually read.
                    Interlocked.Add(ref bytesHashed, candidate.Size);
                    var done = Interlocked.Increment(ref processed);
                    // Passes the captured local by reference so all workers share one throttle
                    // slot.
                    LogProgressThrottled(done, workItems.Count, Volatile.Read(ref thumbnailsTotal), Interlocked.Read(ref bytesHashed), hashStopwatch, ref lastReportTicks);
                    if (done % ProgressPublishEvery == 0)
                    {
                        await _eventPublisher.PublishScanProgressAsync(run.Id, done, workItems.Count, Interlocked.Read(ref bytesHashed), token).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);

                // Written from this thread after all workers finish, so the repositories are never
                // called concurrently by this loop.
                _files.UpsertBatch(records.ToArray());
                if (!thumbnails.IsEmpty)
                {
                    _thumbnailRepository.UpsertBatch(thumbnails.ToArray());
                }

                // A failed import is logged for that file and does not stop the chunk or the scan.
                foreach (var (relativePath, sha) in sidecars)
                {
                    try
                    {
                        if (_sidecars.Import(relativePath, sha))
                        {
                            Interlocked.Increment(ref sidecarsImported);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to import sidecar for {Path}.", relativePath);
                    }
                }
            }

            // No summary line when every file was unchanged.
            if (workItems.Count > 0)
            {
                _logger.LogInformation(
                    "Hashing done | {Count} files in {Seconds:N1}s | {Thumbs} thumbnails generated | {Sidecars} sidecars imported",
                    workItems.Count, hashStopwatch.Elapsed.TotalSeconds, thumbnailsTotal, sidecarsImported);
            }

            // Runs after all chunks are written. The count it returns, not removedPaths.Count, is
            // what the run records.
            var removedCount = _files.MarkRemoved(removedPaths, scanTimestamp);

            // Backfill previews for files indexed without one — unchanged files
            // are skipped by the hashing loop above, so without this pass they
            // would never get a preview.
            await BackfillThumbnailsAsync(cancellationToken).ConfigureAwait(false);
            // Sidecar backfill swallows its own errors, so only the thumbnail backfill can still
            // fail the scan at this point.
            BackfillSidecars();

            // ── Phase 3: record the run & notify HQ ───────────────────────────
            run.FilesSeen = seen.Count;
            run.FilesAdded = added;
            run.FilesModified = modified;
            run.FilesRemoved = removedCount;
            run.FilesUnchanged = unchanged;
            run.BytesHashed = bytesHashed;
            // Set in memory only; the row is saved by the finally block after the events below. If
            // a later publish throws, the catch overwrites this with Failed.
            run.Status = ScanStatus.Completed;
            run.CompletedUtc = DateTime.UtcNow;
            stopwatch.Stop();

            _logger.LogInformation(
                "Scan complete in {Duration} | +{Added} ~{Modified} -{Removed} | {Mb:N1} MB hashed",
                stopwatch.Elapsed, added, modified, removedCount, bytesHashed / 1024d / 1024d);

            var result = new ScanResult(
                run.Id, run.FilesSeen, run.FilesAdded, run.FilesModified, run.FilesRemoved,
                run.FilesUnchanged, run.BytesHashed, stopwatch.Elapsed);

            // Completion is sent only on success; the catch blocks below send only the Idle status,
            // so HQ stops showing the node as scanning but is not told of failed runs here.
            await _eventPublisher.PublishScanCompletedAsync(result, cancellationToken).ConfigureAwait(false);
            await _eventPublisher.PublishStatusAsync(NodeState.Idle, run.FilesSeen, run.CompletedUtc, cancellationToken)
                .ConfigureAwait(false);

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as Failed but is not logged as an error, and it is still
            // rethrown to the caller.
            run.Status = ScanStatus.Failed;
            run.Error = "Cancelled";
            run.CompletedUtc = DateTime.UtcNow;
            // The scan token is already cancelled here, so CancellationToken.None lets the Idle
            // status still be sent.
            await _eventPublisher.PublishStatusAsync(NodeState.Idle, cancellationToken: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            run.Status = ScanStatus.Failed;
            run.Error = ex.Message;
            run.CompletedUtc = DateTime.UtcNow;
            _logger.LogError(ex, "Scan failed");
            // Uses CancellationToken.None so the Idle status is attempted independently of the
            // scan token's state.
            await _eventPublisher.PublishStatusAsync(NodeState.Idle, cancellationToken: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs on every exit path — success, failure, or cancellation — so
            // a run can never be left at "running".
            _runs.Complete(run);
        }
    }

    // A per-file log line would bury the console and the log file alike.
    // Throttled to this interval, plus once on completion.
    private static readonly TimeSpan ProgressLogInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Called by every worker after each file; returns early unless the interval has passed and
    /// this caller wins the compare-exchange.
    /// </summary>
    private void LogProgressThrottled(
        int done,
        int total,
        int thumbs,
        long bytesHashed,
        Stopwatch elapsed,
        ref long lastReportTicks)
    {
        var now = elapsed.Elapsed.Ticks;
        var prev = Interlocked.Read(ref lastReportTicks);
        // TimeSpan ticks are 100 ns, so the interval is 20,000,000 ticks. Example: last log at 3.0
        // s, a call at 4.5 s returns, and a call at 5.1 s proceeds.
        if (now - prev < ProgressLogInterval.Ticks)
        {
            return;
        }

        // Only one thread wins the slot; others drop this report.
        if (Interlocked.CompareExchange(ref lastReportTicks, now, prev) != prev)
        {
            return;
        }

        var seconds = elapsed.Elapsed.TotalSeconds;
        // Average files per second since hashing started.
        var rate = seconds > 0 ? done / seconds : 0.0;
        // The 100L multiplier keeps the product in long before integer division. Example: 250 of
        // 1000 gives 25, and a total of 0 reports 100.
        var pct  = total > 0 ? 100L * done / total : 100L;

        _logger.LogInformation(
            "Hashing {Done}/{Total} ({Pct}%) | {Rate:N0} files/s | {Thumbs} thumbnails | {Mb:N0} MB",
            done, total, pct, rate, thumbs, bytesHashed / 1024d / 1024d);
    }

    /// <summary>
    /// Writes sidecars for the indexed files; failures are logged, not thrown.
    /// </summary>
    private void BackfillSidecars()
    {
        // Keeps sidecar backfill failures from failing a scan whose index writes already
        // succeeded.
        try
        {
            var result = _sidecars.WriteAll();
            // Logs only when the pass wrote or failed at least one sidecar.
            if (result.Written > 0 || result.Failed > 0)
            {
                _logger.LogInformation(
                    "Sidecar backfill: {Written} written, {Failed} failed.",
                    result.Written, result.Failed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sidecar backfill failed.");
        }
    }

    /// <summary>
    /// Generates previews for indexed present files that lack one, in chunks of CommitBatchSize,
    /// only when thumbnail generation is enabled. Unlike the main loop, these previews are stored
    /// locally but not published to HQ.
    /// </summary>
    private async Task BackfillThumbnailsAsync(CancellationToken cancellationToken)
    {
        if (!_options.GenerateThumbnails)
        {
            return;
        }

        // Materialized up front so the count is known for the progress lines and the filter runs
        // once.
        var candidates = _files.GetPresentWithoutThumbnail()
            .Where(c => _thumbnails.CanHandle(c.FileType))
            .ToList();

        if (candidates.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Thumbnail backfill: {Count} files without a preview — generating...", candidates.Count);

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.EffectiveConcurrency,
            CancellationToken = cancellationToken,
        };

        var done = 0;
        foreach (var batch in candidates.Chunk(CommitBatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var thumbnails = new ConcurrentBag<ThumbnailRecord>();

            // The body is synchronous and does not use the worker token, so cancellation only
            // stops further files from being scheduled.
            await Parallel.ForEachAsync(batch, parallelOptions, (candidate, _) =>
            {
                // Stored paths use '/' separators; for example, "a/b.jpg" under root R becomes
                // R\a\b.jpg on Windows.
                var fullPath = Path.Combine(
                    _options.RootPath,
                    candidate.RelativePath.Replace('/', Path.DirectorySeparatorChar));

                if (_thumbnails.Generate(fullPath) is { } thumb)
                {
                    thumbnails.Add(new ThumbnailRecord
                    {
                        Sha256      = candidate.Sha256,
                        ContentType = thumb.ContentType,
                        Width       = thumb.Width,
                        Height      = thumb.Height,
                        Bytes       = thumb.Bytes,
                        CreatedUtc  = DateTime.UtcNow,
                    });
                }

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

            if (!thumbnails.IsEmpty)
            {
                _thumbnailRepository.UpsertBatch(thumbnails.ToArray());
            }

            // Counts every file in the chunk, including those for which Generate returned null.
            done += batch.Length;
            _logger.LogInformation("Backfill {Done}/{Total}", done, candidates.Count);
        }

        _logger.LogInformation("Thumbnail backfill complete.");
    }
}

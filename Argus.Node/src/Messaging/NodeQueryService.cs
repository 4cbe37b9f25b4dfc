/*
 * Answers request/response messages addressed to this node, covering file lists, thumbnails,
 * picks, tags, annotations, sidecars, folder metadata, folder counts, tag lists and previews, by
 * reading or writing the local repositories. On start it subscribes to the messaging manager's
 * request event, and on stop it unsubscribes. Each payload is matched by exchange name, converted
 * to a typed request, and kept only if its node id equals this node's current id. The matching
 * handler then replies on the same exchange with the request's message id. Some handlers turn
 * their own failures into an error response; failures in the other handlers end in the
 * dispatcher's catch, which logs them and sends no reply.
 */
using System.Text.Json;
using Argus.Core.Messaging;
using Argus.Node.Configuration;
using Argus.Node.Scanning;
using Argus.Node.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MqttServices.Core.Common;
using MqttServices.Core.Services;

namespace Argus.Node.Messaging;

/// <summary>
/// Answers the switchboard's request/response queries (file list, …) by querying the local catalog.
/// </summary>
public sealed class NodeQueryService : IHostedService
{
    /// <summary>
    /// Case-insensitive binding lets payloads whose JSON property names differ only in case, such
    /// as camelCase, still fill the request records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IMessagingManager _messaging;
    private readonly IFileRepository _fileRepository;
    private readonly IThumbnailRepository _thumbnailRepository;
    private readonly IPickRepository _pickRepository;
    private readonly IPickExportService _pickExportService;
    private readonly NodeOptions _options;
    private readonly ITagRepository _tagRepository;
    private readonly ISidecarService _sidecarService;
    private readonly IThumbnailGenerator _thumbnailGenerator;
    private readonly INodeIdentityProvider _identity;
    private readonly ILogger<NodeQueryService> _logger;

    /// <summary>Initializes a new instance of the <see cref="NodeQueryService"/> class.</summary>
    public NodeQueryService(IMessagingManager messaging, IFileRepository fileRepository, IThumbnailRepository thumbnailRepository, IPickRepository pickRepository, IPickExportService pickExportService, ITagRepository tagRepository, ISidecarService sidecarService, IThumbnailGenerator thumbnailGenerator, IOptions<NodeOptions> nodeOptions, INodeIdentityProvider identity, ILogger<NodeQueryService> logger)
    {
        _messaging = messaging;
        _fileRepository = fileRepository;
        _thumbnailRepository = thumbnailRepository;
        _pickRepository = pickRepository;
        _pickExportService = pickExportService;
        _tagRepository = tagRepository;
        _sidecarService = sidecarService;
        _thumbnailGenerator = thumbnailGenerator;
        _identity = identity;
        _logger = logger;
        // The options value is read once here, so `RootPath` used for previews is the value in
        // effect when the service was built.
        _options = nodeOptions.Value;
    }

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Requests that arrive before this subscription, or after StopAsync removes it, are not
        // seen by this service.
        _messaging.RequestReceived += OnRequestReceived;
        _logger.LogInformation("Node query service active — answering file-list / thumbnail requests.");
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Handler tasks already started are not tracked, so stopping does not wait for in-flight
        // replies to finish.
        _messaging.RequestReceived -= OnRequestReceived;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The returned task is discarded because an event handler cannot await it. HandleAsync catches
    /// every exception itself, so nothing escapes unobserved. The event returns once HandleAsync
    /// first yields, so handlers for separate requests may overlap.
    /// </summary>
    private void OnRequestReceived(object? sender, Payload e) => _ = HandleAsync(e);

    private async Task HandleAsync(Payload e)
    {
        try
        {
            // Each branch checks the exchange name before converting, so only the matching request
            // type is deserialized. A request for another node, a payload that fails conversion,
            // or an unknown exchange falls through every branch and gets no reply at all.
            if (e.ExchangeName == ArgusExchanges.FileListQuery
                && TryConvert<FileListRequestMessage>(e.Value, out var req)
                && req.NodeId == _identity.Current.Id)
            {
                await RespondFileListAsync(e, req).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.ThumbnailQuery
                && TryConvert<ThumbnailRequestMessage>(e.Value, out var thumbReq)
                && thumbReq.NodeId == _identity.Current.Id)
            {
                await RespondThumbnailsAsync(e, thumbReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.PickCommand
                && TryConvert<SetPickRequestMessage>(e.Value, out var pickReq)
                && pickReq.NodeId == _identity.Current.Id)
            {
                await RespondSetPickAsync(e, pickReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.ExportCommand
                && TryConvert<ExportPicksRequestMessage>(e.Value, out var exportReq)
                && exportReq.NodeId == _identity.Current.Id)
            {
                await RespondExportAsync(e, exportReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.TagCommand
                && TryConvert<SetTagsRequestMessage>(e.Value, out var tagsReq)
                && tagsReq.NodeId == _identity.Current.Id)
            {
                await RespondSetTagsAsync(e, tagsReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.AnnotationCommand
                && TryConvert<SetAnnotationRequestMessage>(e.Value, out var annotationReq)
                && annotationReq.NodeId == _identity.Current.Id)
            {
                await RespondSetAnnotationAsync(e, annotationReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.SidecarCommand
                && TryConvert<WriteSidecarsRequestMessage>(e.Value, out var sidecarsReq)
                && sidecarsReq.NodeId == _identity.Current.Id)
            {
                await RespondWriteSidecarsAsync(e, sidecarsReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.FolderTagCommand
                && TryConvert<SetFolderMetadataRequestMessage>(e.Value, out var folderMetaReq)
                && folderMetaReq.NodeId == _identity.Current.Id)
            {
                await RespondSetFolderMetadataAsync(e, folderMetaReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.FolderCountQuery
                && TryConvert<FolderPhotoCountRequestMessage>(e.Value, out var folderCountReq)
                && folderCountReq.NodeId == _identity.Current.Id)
            {
                await RespondFolderCountAsync(e, folderCountReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.TagListQuery
                && TryConvert<TagListRequestMessage>(e.Value, out var tagListReq)
                && tagListReq.NodeId == _identity.Current.Id)
            {
                await RespondTagListAsync(e, tagListReq).ConfigureAwait(false);
                return;
            }

            if (e.ExchangeName == ArgusExchanges.PreviewQuery
                && TryConvert<PreviewRequestMessage>(e.Value, out var previewReq)
                && previewReq.NodeId == _identity.Current.Id)
            {
                // This is the last branch, so no return is needed after it.
                await RespondPreviewAsync(e, previewReq).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // This catch receives exceptions from the handlers that do not catch their own (file
            // list, thumbnails, pick, tags, annotation, folder count, tag list, preview send) and
            // from RespondAsync. The requester then receives no response.
            _logger.LogWarning(ex, "Failed to answer request on {Exchange}.", e.ExchangeName);
        }
    }

    private async Task RespondFileListAsync(Payload request, FileListRequestMessage req)
    {
        // The total uses the same raw, pick and tag filters as the page but ignores skip, take,
        // grouping and sort, so it stays the same for every page of a query.
        var total = _fileRepository.CountPresent(req.IncludeRaw, req.OnlyPicks, req.Tags);
        var items = _fileRepository.GetPage(req.Skip, req.Take, req.IncludeRaw, req.GroupByFolder, req.Sort, req.OnlyPicks, req.Tags);
        var response = new FileListResponseMessage(_identity.Current.Id, total, items);
        await RespondAsync(request, response).ConfigureAwait(false);
        _logger.LogDebug("File list answered: {Count}/{Total} (skip {Skip}).", items.Count, total, req.Skip);
    }

    private async Task RespondSetPickAsync(Payload request, SetPickRequestMessage req)
    {
        // The response always reports success and echoes the requested state. If SetPick throws,
        // the dispatcher's catch logs it and no reply is sent.
        _pickRepository.SetPick(req.Sha256, req.IsPicked, DateTime.UtcNow);
        var response = new SetPickResponseMessage(_identity.Current.Id, req.Sha256, req.IsPicked, true);
        await RespondAsync(request, response).ConfigureAwait(false);
        _logger.LogDebug("Pick {State} for {Sha}.", req.IsPicked ? "set" : "cleared", req.Sha256);
    }

    private async Task RespondExportAsync(Payload request, ExportPicksRequestMessage req)
    {
        ExportPicksResponseMessage response;
        try
        {
            // Any export exception becomes a response with zero counts, no target path and the
            // exception message, so the requester always gets an answer. The failure constructor
            // does not pass AlreadyPresent, so it takes that parameter's default.
            var result = _pickExportService.ExportPicks(req.TargetPath);
            response = new ExportPicksResponseMessage(_identity.Current.Id, result.Copied, result.Skipped, result.Failed, result.TargetPath, Error: null, AlreadyPresent: result.AlreadyPresent);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pick export failed.");
            response = new ExportPicksResponseMessage(_identity.Current.Id, 0, 0, 0, null, ex.Message);
        }

        await RespondAsync(request, response).ConfigureAwait(false);
    }

    private async Task RespondSetTagsAsync(Payload request, SetTagsRequestMessage req)
    {
        _tagRepository.SetTags(req.Sha256, req.Tags, DateTime.UtcNow);
        // The tags are read back after saving, so the response carries the set as the repository
        // stored it rather than the set that was requested.
        var stored = _tagRepository.GetTags(req.Sha256);
        // The sidecar write happens after the store update, and its failures are only logged, so a
        // sidecar problem never fails the tag change.
        TryWriteSidecar(req.Sha256);
        var response = new SetTagsResponseMessage(_identity.Current.Id, req.Sha256, stored, true);
        await RespondAsync(request, response).ConfigureAwait(false);
        _logger.LogDebug("Tags set for {Sha}: {Count}.", req.Sha256, stored.Count);
    }

    private async Task RespondSetAnnotationAsync(Payload request, SetAnnotationRequestMessage req)
    {
        // This follows the tag handler's order: store first, then a best-effort sidecar write,
        // then an unconditional success reply.
        _tagRepository.SetAnnotation(req.Sha256, req.Title, req.Description, req.Rating, DateTime.UtcNow);
        TryWriteSidecar(req.Sha256);
        var response = new SetAnnotationResponseMessage(_identity.Current.Id, req.Sha256, true);
        await RespondAsync(request, response).ConfigureAwait(false);
        _logger.LogDebug("Annotation set for {Sha}.", req.Sha256);
    }

    private async Task RespondSetFolderMetadataAsync(Payload request, SetFolderMetadataRequestMessage req)
    {
        SetFolderMetadataResponseMessage response;
        try
        {
            // The folder's hashes are fetched once and reused for both tagging and sidecar
            // writing, so both steps act on the same photo set. The reported photo count is the
            // size of that set.
            var hashes = _fileRepository.GetHashesInFolder(req.FolderPath);
            _tagRepository.ApplyToMany(hashes, req.AddTags, req.Title, req.Description, req.Rating, DateTime.UtcNow);
            var sidecars = _sidecarService.WriteForMany(hashes);
            response = new SetFolderMetadataResponseMessage(_identity.Current.Id, hashes.Count, sidecars.Written, true, null);
            _logger.LogInformation("Folder '{Folder}': {Photos} photo(s) tagged, {Sidecars} sidecar(s) written.", req.FolderPath, hashes.Count, sidecars.Written);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Folder metadata update failed for '{Folder}'.", req.FolderPath);
            // On failure the response reports success false with zero counts, even if some photos
            // were updated before the exception.
            response = new SetFolderMetadataResponseMessage(_identity.Current.Id, 0, 0, false, ex.Message);
        }

        await RespondAsync(request, response).ConfigureAwait(false);
    }

    private async Task RespondFolderCountAsync(Payload request, FolderPhotoCountRequestMessage req)
    {
        // This counts the same hash set that a folder metadata update would act on, so it tells
        // the requester how many photos such an update would touch.
        var count = _fileRepository.GetHashesInFolder(req.FolderPath).Count;
        var response = new FolderPhotoCountResponseMessage(_identity.Current.Id, req.FolderPath, count);
        await RespondAsync(request, response).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the sidecar for one hash on a best-effort basis. Thrown exceptions and partial
    /// failures, reported through `Failed`, are logged as warnings and never propagate to the
    /// caller.
    /// </summary>
    private void TryWriteSidecar(string sha256)
    {
        try
        {
            var result = _sidecarService.WriteFor(sha256);
            if (result.Failed > 0)
            {
                _logger.LogWarning("Sidecar for {Sha}: {Failed} write(s) failed.", sha256, result.Failed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write sidecar for {Sha}.", sha256);
        }
    }

    private async Task RespondWriteSidecarsAsync(Payload request, WriteSidecarsRequestMessage req)
    {
        WriteSidecarsResponseMessage response;
        try
        {
            // Writes sidecars for the whole catalog. A thrown exception becomes a response with
            // zero counts and the error message instead of going unanswered.
            var result = _sidecarService.WriteAll();
            response = new WriteSidecarsResponseMessage(_identity.Current.Id, result.Written, result.Skipped, result.Failed, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sidecar write-back failed.");
            response = new WriteSidecarsResponseMessage(_identity.Current.Id, 0, 0, 0, ex.Message);
        }

        await RespondAsync(request, response).ConfigureAwait(false);
    }

    private async Task RespondTagListAsync(Payload request, TagListRequestMessage req)
    {
        // Projects each stored tag and its count into the TagUsage message type. The list is
        // materialized before it is placed in the response.
        var all = _tagRepository.GetAllTags()
            .Select(t => new TagUsage(t.Tag, t.Count))
            .ToList();
        var response = new TagListResponseMessage(_identity.Current.Id, all);
        await RespondAsync(request, response).ConfigureAwait(false);
    }

    private async Task RespondPreviewAsync(Payload request, PreviewRequestMessage req)
    {
        // Rendering runs on the thread pool so image decoding does not run on the thread that
        // delivered the message. RenderPreview catches its own exceptions, so a response is
        // produced for every preview request.
        var response = await Task.Run(() => RenderPreview(req.Sha256)).ConfigureAwait(false);
        await RespondAsync(request, response).ConfigureAwait(false);
    }

    private PreviewResponseMessage RenderPreview(string sha256)
    {
        // Builds a failure reply with no content type or data, zero width and height, and a
        // readable error.
        PreviewResponseMessage Failed(string error) => new(_identity.Current.Id, sha256, null, null, 0, 0, error);

        try
        {
            // When several stored paths share the hash, only the first is used. No stored path
            // means the photo is gone from the catalog.
            var originalPath = _fileRepository.GetPathsForHash(sha256).FirstOrDefault();
            if (originalPath is null)
            {
                return Failed("Photo is no longer in the inventory.");
            }

            // The extension is stripped of its dot and lower-cased before the CanHandle check,
            // e.g. "IMG_01.JPG" becomes "jpg".
            var extension = Path.GetExtension(originalPath).TrimStart('.').ToLowerInvariant();
            if (!_thumbnailGenerator.CanHandle(extension))
            {
                return Failed($"No preview available for .{extension} files.");
            }

            // Stored paths use '/' separators and are relative to the root. On Windows
            // "2021/trip/a.jpg" becomes "2021\trip\a.jpg" before it is combined with RootPath.
            var filePath = Path.Combine(_options.RootPath, originalPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(filePath))
            {
                return Failed("The original file could not be found.");
            }

            // A null result from GeneratePreview is treated as a decode failure rather than an
            // exception.
            if (_thumbnailGenerator.GeneratePreview(filePath) is not { } preview)
            {
                return Failed("The image could not be decoded.");
            }

            _logger.LogDebug("Preview rendered for {Path} ({W}x{H}).", originalPath, preview.Width, preview.Height);
            // Image bytes are Base64-encoded so the binary data can travel inside the text
            // message.
            return new PreviewResponseMessage(_identity.Current.Id, sha256, preview.ContentType, Convert.ToBase64String(preview.Bytes), preview.Width, preview.Height);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Preview failed for {Sha}.", sha256);
            return Failed(ex.Message);
        }
    }

    private async Task RespondThumbnailsAsync(Payload request, ThumbnailRequestMessage req)
    {
        // Hashes with no stored thumbnail produce no item, so the reply may hold fewer items than
        // requested. The debug log shows found against requested.
        var records = _thumbnailRepository.GetByHashes(req.Sha256s);
        var items = records
            .Select(r => new ThumbnailItem(r.Sha256, r.ContentType, Convert.ToBase64String(r.Bytes), r.Width, r.Height))
            .ToList();
        var response = new ThumbnailResponseMessage(_identity.Current.Id, items);
        await RespondAsync(request, response).ConfigureAwait(false);
        _logger.LogDebug("Thumbnails answered: {Found}/{Requested}.", items.Count, req.Sha256s.Count);
    }

    /// <summary>
    /// The reply reuses the request's exchange name and message id so the requester can match it to
    /// the request it sent.
    /// </summary>
    private Task RespondAsync<T>(Payload request, T response) =>
        _messaging.SendMessageResponse(new Payload(request.ExchangeName, response, request.MessageId));

    /// <summary>
    /// Converts an incoming payload value to `T`. Values already of that type are returned as is. A
    /// JsonElement or a string is deserialized directly, and any other object is serialized and
    /// then deserialized again. Null input, a deserialization exception, or a null result all yield
    /// false.
    /// </summary>
    private static bool TryConvert<T>(object? value, out T? result)
        where T : class
    {
        result = null;
        if (value is null)
        {
            return false;
        }

        if (value is T typed)
        {
            result = typed;
            return true;
        }

        try
        {
            result = value switch
            {
                JsonElement el => JsonSerializer.Deserialize<T>(el, JsonOptions),
                string s => JsonSerializer.Deserialize<T>(s, JsonOptions),
                _ => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value), JsonOptions),
            };
            // A payload that deserializes to null, such as the JSON literal null, counts as a
            // failed conversion.
            return result is not null;
        }
        catch
        {
            return false;
        }
    }
}

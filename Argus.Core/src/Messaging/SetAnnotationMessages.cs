/*
 * Immutable record messages for editing per-file tags and annotations, setting folder metadata and
 * bulk-writing sidecars, each carrying a NodeId Guid. Records give value equality, so identical
 * messages compare equal.
 */
using System;
using System.Collections.Generic;

namespace Argus.Core.Messaging;

// ── Tag editing ────────────────────────────────────────────────────────
public sealed record SetTagsResponseMessage(Guid NodeId, string Sha256, IReadOnlyList<string> Tags, bool Ok);

// ── Annotation editing ─────────────────────────────────────────────────
public sealed record SetAnnotationRequestMessage(Guid NodeId, string Sha256, string? Title, string? Description, int? Rating);

/// <summary>
/// Carries the NodeId and Sha256 of the annotation request alongside the Ok flag.
/// </summary>
public sealed record SetAnnotationResponseMessage(Guid NodeId, string Sha256, bool Ok);

// ── Bulk sidecar write ─────────────────────────────────────────────────
public sealed record WriteSidecarsRequestMessage(Guid NodeId);

/// <summary>
/// Reports the bulk write as separate Written, Skipped and Failed counts, with Error left nullable.
/// </summary>
public sealed record WriteSidecarsResponseMessage(Guid NodeId, int Written, int Skipped, int Failed, string? Error);

// ── Folder-level sidecar editing ───────────────────────────────────────
public sealed record SetFolderMetadataRequestMessage(Guid NodeId, string FolderPath, IReadOnlyList<string> AddTags, string? Title, string? Description, int? Rating);

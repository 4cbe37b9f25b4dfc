using System;
using System.Collections.Generic;

namespace Argus.Core.Messaging;

/// <summary>
/// Node status broadcast sent over the backend connection.
/// </summary>
public sealed record NodeStatusMessage(
    Guid NodeId,
    string NodeName,
    string TenantId,
    string RootPath,
    NodeState State,
    DateTime TimestampUtc,
    int? FileCount = null,
    DateTime? LastScanCompletedUtc = null,
    string? PairingToken = null);

/// <summary>
/// Liste overføres som Node → Backend-svar.
/// </summary>
public sealed record FileListResponseMessage(
    Guid NodeId,
    int Total,
    IReadOnlyList<FileListItem> Items);

/// <summary>
/// Backend → Node request: sæt/fjern pick-flag på den fil med given SHA256.
/// </summary>
public sealed record SetPickRequestMessage(Guid NodeId, string Sha256, bool IsPicked);

/// <summary>Node → Backend rapport efter pick-update.</summary>
public sealed record SetPickResponseMessage(Guid NodeId, string Sha256, bool IsPicked, bool Ok);

/// <summary>
/// Backend → Node: kopiér alle picked-filer til target_path.
/// </summary>
public sealed record ExportPicksRequestMessage(Guid NodeId, string? TargetPath = null);

/// <summary>
/// Node → Backend rapport efter eksport.
/// </summary>
public sealed record ExportPicksResponseMessage(
    Guid NodeId,
    int Copied,
    int Skipped,
    int Failed,
    string? TargetPath,
    string? Error,
    int AlreadyPresent = 0);

using System;
using System.Collections.Generic;

using Dapper;

using Microsoft.Data.Sqlite;

namespace Argus.Node.Storage;

/// <param name="WrittenUtc">When the sidecar was written, in UTC.</param>
/// <param name="PayloadHash">Hash of the written sidecar's payload.</param>
public readonly record struct SidecarWrite(DateTime WrittenUtc, string PayloadHash);

/// <summary>
/// Null members mean the field has no value set.
/// </summary>
public sealed record AnnotationRecord(string? Title, string? Description, int? Rating);

/// <summary>
/// Tags lists the file's tags; the other fields mirror AnnotationRecord.
/// </summary>
public sealed record AnnotatedFile(
    string Sha256,
    string RelativePath,
    IReadOnlyList<string> Tags,
    string? Title,
    string? Description,
    int? Rating);

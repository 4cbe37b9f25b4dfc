using System;
using System.Collections.Generic;

namespace Argus.Node.Scanning;

/// <summary>
/// XMP-metadata from the sidecar <c>.xmp</c> files, which Lightroom and Photo
/// Mechanic use in addition to the embedded IPTC data — keywords (<c>dc:subject</c>),
/// title, description (<c>dc:description</c>) and star rating
/// (<c>xmp:Rating</c>). Read alongside the embedded metadata and overlaid on it.
/// </summary>
public sealed record XmpContent(
    IReadOnlyList<string> Tags,
    string? Title,
    string? Description,
    int? Rating,
    DateTime? ArgusLastWriteUtc)
{
    /// <summary>
    /// Shared sentinel for "no XMP data"; its IsEmpty is true. ArgusLastWriteUtc is left out of
    /// IsEmpty, so a value carrying only that timestamp still counts as empty.
    /// </summary>
    public static readonly XmpContent Empty =
        new([], null, null, null, null);

    /// <summary>No usable XMP data (file missing, unparseable or empty).</summary>
    public bool IsEmpty => Tags.Count == 0 && Title is null && Description is null && Rating is null;
}

/*
 * Builds and parses XMP sidecar documents as LINQ to XML trees, and touches disk only when
 * ReadFile loads a file. Build nests one rdf:Description inside x:xmpmeta and rdf:RDF. That
 * element carries the rating as an attribute, tags as rdf:Bag lists, title and description as
 * rdf:Alt lists, and the source hash and write time. Read walks any document, including ones other
 * tools wrote, and accepts both the attribute and the element form of the rating. Bag and Alt
 * serve the writing side; BagValues, AltValue and Blank serve the reading side.
 */
using System.Xml;
using System.Xml.Linq;

namespace Argus.Node.Scanning;

/// <summary>
/// Renders and parses an Argus XMP sidecar. Pure namespace / markup handling — no
/// database I/O. Tags are emitted as <c>dc:subject</c> (flat leaf names) and, when any
/// tag has ancestors, as <c>lr:hierarchicalSubject</c> (ancestor chains joined by
/// <see cref="HierarchySeparator"/>).
/// </summary>
public static class XmpSidecar
{
    /// <summary>
    /// Build splits each tag on this character to get the leaf it writes to dc:subject. The
    /// character's presence in any tag also decides whether lr:hierarchicalSubject is written.
    /// </summary>
    public const char HierarchySeparator = '|';

    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Lr = "http://ns.adobe.com/lightroom/1.0/";
    private static readonly XNamespace Argus = "https://argus.example/ns/1.0/";

    public static XDocument Build(
        IReadOnlyList<string> tags, string? title, string? description, int? rating,
        string sha256, DateTime nowUtc)
    {
        var descriptionElement = new XElement(Rdf + "Description",
            new XAttribute(Rdf + "about", ""),
            new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xmp", Xmp.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "lr", Lr.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "argus", Argus.NamespaceName),
            new XAttribute(Argus + "SourceSha256", sha256),
            new XAttribute(Argus + "LastWriteUtc", nowUtc.ToString("O")));

        // Order: xmp:Rating, dc:subject, lr:hierarchicalSubject, dc:title, dc:description.
        if (rating is { } ratingValue)
            descriptionElement.Add(new XAttribute(Xmp + "Rating", ratingValue));
        // When any tag has ancestors, the hierarchical bag holds every tag, flat ones included, so
        // Read gets the full list back. For example, ["Places|Paris", "Cat"] yields a dc:subject
        // of Paris and Cat, and a hierarchical bag of both full strings.
        if (tags.Count > 0)
        {
            // Flat form: the bare leaf name of each tag — what consumers that take
            // dc:subject at face value want.
            var flat = tags
                .Select(t => t.Split(HierarchySeparator)[^1].Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A trailing separator, as in "Animals|", leaves an empty leaf, which is dropped.
            // Leaves that differ only in case collapse to the first one. The bag is still written
            // even if nothing remains.
            descriptionElement.Add(new XElement(Dc + "subject", Bag(flat)));

            // Full paths with ancestors — written only when something actually has ancestors.
            if (tags.Any(t => t.Contains(HierarchySeparator)))
                descriptionElement.Add(new XElement(Lr + "hierarchicalSubject", Bag(tags)));
        }
        // A whitespace-only title or description is left out rather than written as an empty
        // alternative.
        if (!string.IsNullOrWhiteSpace(title))
            descriptionElement.Add(new XElement(Dc + "title", Alt(title)));
        if (!string.IsNullOrWhiteSpace(description))
            descriptionElement.Add(new XElement(Dc + "description", Alt(description)));

        return new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(X + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                new XAttribute(X + "xmptk", "Argus"),
                new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), descriptionElement)));
    }

    /// <summary>Parses the metadata Argus understands; absent members are <c>null</c>/empty. <c>lr:hierarchicalSubject</c> is preferred over <c>dc:subject</c> when present.</summary>
    public static XmpContent Read(XDocument document)
    {
        var root = document.Root;
        if (root is null)
            return XmpContent.Empty;

        var hierarchical = BagValues(root, Lr + "hierarchicalSubject");
        var flat = BagValues(root, Dc + "subject");
        // Hierarchical values win whenever there is at least one. So tags read back from a sidecar
        // Build wrote with hierarchy are full ancestor chains; otherwise they are bare leaf names.
        var tags = hierarchical.Count > 0 ? hierarchical : flat;

        // The attribute form on any rdf:Description is checked before xmp:Rating elements, and the
        // first non-null value is kept. Text such as "4.5" then fails int.TryParse below and gives
        // no rating.
        var rating = root.Descendants(Rdf + "Description").Select(d => (string?)d.Attribute(Xmp + "Rating")).Concat(root.Descendants(Xmp + "Rating").Select(e => e.Value)).FirstOrDefault(v => v is not null);
        var lastWrite = root.Descendants(Rdf + "Description")
            .Select(d => (string?)d.Attribute(Argus + "LastWriteUtc")).FirstOrDefault(v => v is not null);

        var title = AltValue(root, Dc + "title");
        var description = AltValue(root, Dc + "description");

        int? ratingValue = int.TryParse(rating, out var r) ? r : null;
        // RoundtripKind keeps the UTC kind of the "O" text that Build writes. Absent or unparsable
        // text gives null.
        DateTime? lastWriteValue = DateTime.TryParse(
            lastWrite, null, System.Globalization.DateTimeStyles.RoundtripKind, out var w) ? w : null;

        return new XmpContent(tags, title, description, ratingValue, lastWriteValue);
    }

    /// <summary>Loads and parses a sidecar file; <c>null</c> when it is absent or malformed XML.</summary>
    public static XmpContent? ReadFile(string path)
    {
        try
        {
            // Exceptions other than the three filtered types propagate to the caller.
            return File.Exists(path) ? Read(XDocument.Load(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return null;
        }
    }

    private static XElement Bag(IEnumerable<string> values) =>
        new(Rdf + "Bag", values.Select(v => new XElement(Rdf + "li", v)));

    private static XElement Alt(string value) =>
        new(Rdf + "Alt", new XElement(Rdf + "li",
            new XAttribute(XNamespace.Xml + "lang", "x-default"), value));

    /// <summary>
    /// Values from every matching property element are merged, trimmed, stripped of empties and
    /// de-duplicated case-insensitively, keeping the first spelling.
    /// </summary>
    private static List<string> BagValues(XElement root, XName property) =>
        root.Descendants(property).Descendants(Rdf + "li")
            .Select(li => li.Value.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string? AltValue(XElement root, XName property)
    {
        var alt = root.Descendants(property).FirstOrDefault();
        if (alt is null)
            return null;

        var items = alt.Descendants(Rdf + "li").ToList();
        // A property written as plain text, with no rdf:li entries, is read from its own text.
        if (items.Count == 0)
            return Blank(alt.Value);

        // The x-default language entry wins; otherwise the first entry is used.
        var chosen = items.FirstOrDefault(li => (string?)li.Attribute(XNamespace.Xml + "lang") == "x-default")
            ?? items[0];
        return Blank(chosen.Value);
    }

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

namespace Argus.Node.Storage;

public interface ITagRepository
{
    /// <summary>
    /// SetTags replaces the whole set, while AddTags only merges into what is already there.
    /// </summary>
    void SetTags(string sha256, IReadOnlyList<string> tags, DateTime nowUtc);
    void AddTags(string sha256, IReadOnlyList<string> tags, DateTime nowUtc);
    /// <summary>Merge <paramref name="tags"/> (added), <paramref name="title"/>, and/or <paramref name="rating"/> onto many files in one loaded batch × a single transaction. <paramref name="title"/> is non-null (empty = clear); <paramref name="rating"/> 0..5, 0 clears it.</summary>
    void ApplyToMany(IReadOnlyList<string> sha256s, IReadOnlyList<string> tags, string? title, string? description, int? rating, DateTime nowUtc);

    IReadOnlyList<string> GetTags(string sha256);

    /// <summary>Tags for several hashes in ONE query (e.g. a page of gallery items).</summary>
    IReadOnlyDictionary<string, List<string>> GetTagsForMany(IReadOnlyCollection<string> sha256s);
    /// <summary>
    /// Counts are per tag across tagged files, for building a tag list with totals.
    /// </summary>
    IReadOnlyList<(string Tag, int Count)> GetAllTags();

    /// <summary>
    /// Null leaves a field unchanged only if the implementation treats it that way; ApplyToMany
    /// documents an empty title as a clear.
    /// </summary>
    void SetAnnotation(string sha256, string? title, string? description, int? rating, DateTime nowUtc);

    /// <summary>Title/description/rating for several hashes in ONE query.</summary>
    IReadOnlyDictionary<string, AnnotationRecord> GetAnnotationsForMany(IReadOnlyCollection<string> sha256s);

    /// <summary>Files carrying ≥1 annotation field, optionally limited to one hash. Portable-export read.</summary>
    IReadOnlyList<AnnotatedFile> GetAnnotatedFiles(string? sha256 = null);
}

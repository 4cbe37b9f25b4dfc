namespace Argus.Node.Scanning;

/// <summary>Erzeugtes Vorschaubild im Speicher.</summary>
public readonly record struct ThumbnailData(byte[] Bytes, string ContentType, int Width, int Height);

namespace Argus.Node.Scanning;

/// <summary>Ergebnis eines Sidecar-Schreibvorgangs.</summary>
public readonly record struct SidecarWriteResult(int Written, int Skipped, int Failed);

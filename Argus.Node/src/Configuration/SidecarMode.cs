namespace Argus.Node.Configuration;

/// <summary>Whether per-file edits are mirrored to a sidecar file.</summary>
public enum SidecarMode
{
    /// <summary>
    /// Zero is explicit so an unset or default value means no mirroring.
    /// </summary>
    None = 0,
    Inline = 1,
}

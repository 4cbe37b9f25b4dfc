namespace Argus.Node.Scanning;

/// <summary>Writes/imports the durable per-file mirror (<c>.argus_sc/&lt;sha256&gt;.xmp</c>).</summary>
public interface ISidecarService
{
    /// <summary>Mirror every present file's current annotations. Idempotent.</summary>
    SidecarWriteResult WriteAll();

    /// <summary>Mirror one file (<c>.argus_sc/&lt;sha256&gt;.xmp</c>), if it's present on this node.</summary>
    SidecarWriteResult WriteFor(string sha256);

    /// <summary>Mirror several files (best-effort per file).</summary>
    SidecarWriteResult WriteForMany(IReadOnlyList<string> sha256s);

    /// <summary>Re-import edits the node didn't make (fresh node adopting a layout). No-op if absent/invalid.</summary>
    bool Import(string relativePath, string sha256);

    /// <summary>This file's mirror path (<c>.argus_sc/&lt;sha256&gt;.xmp</c>).</summary>
    string SidecarPathFor(string fullPath);
}

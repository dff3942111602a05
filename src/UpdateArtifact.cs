namespace SyraTra.Launcher;

/// <param name="Path">Site path of the file.</param>
/// <param name="Size">Exact length in bytes that the manifest published.</param>
/// <param name="Sha256">The 32 bytes of the SHA-256 hash that the manifest published.</param>
internal sealed record UpdateArtifact(string Path, long Size, byte[] Sha256);

namespace TaldaTra.Shared;

/// <summary>
/// A cached installer that an update can fall back to, with its normalized version.
/// </summary>
public sealed record InstallerRollbackTarget(string Version, string InstallerPath);

namespace Gartetix.Services.Updates;

/// <summary>
/// How to hand an update over to the external updater.
/// </summary>
/// <param name="InstallDirectory">
/// The folder Gartetix runs from, when installing there needs administrator rights. Null when that folder is writable and the
/// ordinary install works.
/// </param>
public sealed record UpdateInstallOptions(bool Relaunch, bool Silent, string? InstallDirectory = null);

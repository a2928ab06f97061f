/*
 * Checks for newer versions; the alias fixes Version to System.Version within this file.
 */
using TaldaTra.Shared;
using Version = System.Version;

namespace TaldaTra.Logic.Interfaces;

public interface IUpdateService
{
    Task CheckNewVersion();
    Task<Result<Version, string>> AskForNewVersion();
    string GetCurrentVersion();
}

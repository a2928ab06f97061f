/*
 * Reports the package version and installs from an installer path.
 */
using TaldaTra.Shared;

namespace TaldaTra.Logic.Interfaces;

public interface ISystemUpdater
{
    Version PackageVersion { get; }
    Task<Result<bool, string>> Install(string installerPath);
}

using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Shared;
using Package = Windows.ApplicationModel.Package;
using Windows.Management.Deployment;
using System;

namespace TaldaTra.Hardware.Windows;

public class SystemUpdater : ISystemUpdater
{
    readonly ILogger<SystemUpdater> _logger;

    [Flags]
    internal enum RestartFlags : int
    {
        None = 0,
        RestartNoCrash = 0x1,
        RestartNoHang = 0x2,
        RestartNoPatch = 0x4,
        RestartNoReboot = 0x8
    }

    // See https://msdn.microsoft.com/en-us/library/windows/desktop/ee460231(v=vs.85).aspx
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint RegisterApplicationRestart(string pwzCommandLine, RestartFlags dwFlags);    
        
    public SystemUpdater(ILogger<SystemUpdater> logger)
    {
        _logger = logger;
    }

    public Version PackageVersion
    {   get
        {
            if (IsPackagedContext())
            {
                var version = Package.Current.Id.Version;
                return new Version(version.Major, version.Minor, version.Build, version.Revision);
            }
            else
            {
                return new Version(1, 0, 0, 0);
            }
            
        }    
    }

    bool IsPackagedContext()
    {
        try
        {
            // Package.Current throws InvalidOperationException when the process has no package
            // identity, which is how the unpackaged case is detected.
            _ = Package.Current;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public async Task<Result<bool,string>> Install(string installerPath)
    {
        var manager = new PackageManager();
        try
        {
            // Registered before deployment, because ForceApplicationShutdown may end this process
            // before the await returns.
            RegisterApplicationRestart(null,RestartFlags.None);
            await manager.AddPackageAsync(new Uri(installerPath), null, DeploymentOptions.ForceApplicationShutdown | DeploymentOptions.ForceUpdateFromAnyVersion);
            return Result.Ok<bool, string>(true);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("Update faild: "+ex.Message);
            return Result.Failed<bool, string>(ex.Message);
        }
    }
}

/*
 * Logs each navigation request by view name. Callback writes a NavigationResult's error to the log
 * when one is present and logs nothing on success.
 */
using Microsoft.Extensions.Logging;
using Prism.Regions;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Services;

public class NavigationService : INavigationService
{
    private readonly ILogger _logger;
    private readonly IRegionManager _regionManager;

    public NavigationService(ILogger<NavigationService> logger, IRegionManager regionManager)
    {
        _regionManager = regionManager;
        _logger = logger;
    }

    public void RequestNavigate(string viewName)
    {
        _logger.LogInformation("Request navigate to: " + viewName);
    }

    private void Callback(NavigationResult result)
    {
        if (result.Error != null)
            _logger.LogError(result.Error, "Request navigate error");
    }
}

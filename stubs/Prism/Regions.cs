// Stand-in for Prism.Regions: the navigation types the agent's NavigationService names.
using System;

namespace Prism.Regions
{
    public interface IRegionManager
    {
    }

    public class RegionManager : IRegionManager
    {
    }

    public class NavigationResult
    {
        public Exception? Error { get; set; }
    }
}

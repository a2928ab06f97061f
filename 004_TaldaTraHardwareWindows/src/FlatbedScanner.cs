using WIA;
using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TaldaTra.Hardware.Windows.Helpers;

namespace TaldaTra.Hardware.Windows
{
    public class FlatbedScanner : IFlatbedScanner
    {
        public const uint FeedReady = 1;
        public const uint ErrorPaperEmpty = 2149646339;

        private readonly ILogger _logger;
        private Item? _scannerItem;
        private Device? _scannerDevice;
        private DeviceInfo? _scannerDeviceInfo;
        private string? _error;
        private readonly List<int> _availableDpi = new List<int>() { 75, 100, 150, 200, 255, 300, 600, 1200, 2400, 4800 };
        private readonly List<int> _supportedResolutions = new List<int>();

        public string Description { get; set; }
        public bool IsAvailable { get; set; }
        public string Id { get; set; }
        public HardwareType Type => HardwareType.FlatbedScanner;
        public string Name { get; set; }
        public bool IsPrimary { get; set; }

        private void AdjustFeederSetting(ScannerFeederType feeder)
        {
            int intent = (int)feeder;
            WiaHelper.SetProperty(_scannerDevice!.Properties, WiaPropertyId.DPS_DOCUMENT_HANDLING_SELECT, intent);
        }

        private void AdjustColorModeSetting(ScannerColorMode colorMode)
        {
            WiaHelper.SetProperty(_scannerItem!.Properties, 6146, (int)colorMode);
        }

        private void AdjustDpiSetting(int scanDpi)
        {
            WiaHelper.SetProperty(_scannerItem!.Properties, WiaPropertyId.IPS_XRES, scanDpi);
            WiaHelper.SetProperty(_scannerItem!.Properties, WiaPropertyId.IPS_YRES, scanDpi);
        }

        private int SnapDpi(int requestedDpi)
        {
            if (!_supportedResolutions.Any(x => x == requestedDpi))
            {
                int closestAvailable = GetSupportedDpiClosestToRequest(requestedDpi);
                return closestAvailable;
            }

            return requestedDpi;
        }

        private int GetSupportedDpiClosestToRequest(int requestedDpi)
        {
            var sorted = _availableDpi.OrderBy(x => Math.Abs(x - requestedDpi)).ToList();

            foreach (var test in sorted)
            {
                try
                {
                    AdjustDpiSetting(test);
                    _supportedResolutions.Add(test);
                    _logger.LogInformation("Supported scanner dpi closest to request: {dpi}", test);
                    return test;
                }
                catch
                {
                    // ignored
                }
            }

            return requestedDpi;
        }

        public override string ToString() => JsonSerializer.Serialize(this);
    }
}

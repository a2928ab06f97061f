/*
 * Wraps one WIA scanner. The constructor connects to the device and takes its first item.
 * ScanToFile then writes feeder, color and resolution settings to that device and item, transfers
 * one image and saves it. If the connection fails, IsAvailable is false and the WIA error text is
 * kept; every later scan returns that text without touching the device. Requested resolutions are
 * snapped to a value the device accepts by probing a fixed list of DPI steps, and values that
 * succeed are remembered for the life of the instance.
 */
using System.IO;
using System.Runtime.InteropServices;
using WIA;
using TaldaTra.Hardware.Windows.Resources;
using TaldaTra.Logic.Enums;
using TaldaTra.Shared;
using TaldaTra.Logic.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TaldaTra.Hardware.Windows.Helpers;

namespace TaldaTra.Hardware.Windows
{
    public class FlatbedScanner : IFlatbedScanner
    {
        /// <summary>
        /// Bit mask tested against the device's document-handling status. A zero result in this bit
        /// means the feeder check fails.
        /// </summary>
        public const uint FeedReady = 1;
        /// <summary>
        /// WIA error code passed to GetErrorText when the feeder status check fails, so the caller
        /// gets WIA's own error text rather than a local message.
        /// </summary>
        public const uint ErrorPaperEmpty = 2149646339;

        private readonly ILogger _logger;
        private Item? _scannerItem;
        private Device? _scannerDevice;
        private DeviceInfo? _scannerDeviceInfo;
        /// <summary>
        /// Error text from a failed connect. ScanToFile returns it for as long as the scanner is
        /// unavailable.
        /// </summary>
        private string? _error;
        /// <summary>
        /// Candidate resolutions, probed in order of their distance from a requested DPI.
        /// </summary>
        private readonly List<int> _availableDpi = new List<int>() { 75, 100, 150, 200, 255, 300, 600, 1200, 2400, 4800 };
        /// <summary>
        /// Resolutions the device has already accepted. The list starts empty and grows each time
        /// probing succeeds.
        /// </summary>
        private readonly List<int> _supportedResolutions = new List<int>();

        public string Description { get; set; }
        public bool IsAvailable { get; set; }
        public string Id { get; set; }
        public HardwareType Type => HardwareType.FlatbedScanner;
        public string Name { get; set; }
        public bool IsPrimary { get; set; }

        public FlatbedScanner(ILogger<FlatbedScanner> logger, DeviceInfo deviceInfo)
        {
            _logger = logger;
            _scannerDeviceInfo = deviceInfo;
            Id = deviceInfo.DeviceID;
            Name = WiaHelper.GetProperty(deviceInfo.Properties, "Name")?.ToString() ?? Id;
            Description = WiaHelper.GetProperty(deviceInfo.Properties, "Description")?.ToString() ?? string.Empty;

            try
            {
                _scannerDevice = deviceInfo.Connect();
                // WIA collections are 1-based, so this is the device's first item. Scan settings
                // and the transfer both go through it.
                _scannerItem = _scannerDevice.Items[1];
                IsAvailable = true;
            }
            catch (COMException ex)
            {
                // Only COM errors are caught here. Any other exception leaves the constructor and
                // is handled by ScannerService.MapScanners.
                _error = WiaHelper.GetErrorText((uint)ex.ErrorCode);
                _logger.LogWarning("Scanner {name} is not available: {error}", Name, _error);
                IsAvailable = false;
            }
        }

        /// <summary>
        /// Scans one page into a new file of the given extension inside the folder filePath and
        /// returns its path; a WIA failure returns its error text.
        /// </summary>
        public Result<string, string> ScanToFile(
            string filePath,
            ImageExtension extension = ImageExtension.Png,
            int scanDpi = 200,
            ScannerColorMode colorMode = ScannerColorMode.Color,
            ScannerFeederType feederType = ScannerFeederType.Adf)
        {
            if (!IsAvailable)
                return Result.Failed<string, string>(_error ?? WiaErrorCode.WIA_S_NO_DEVICE_AVAILABLE);

            try
            {
                // The feeder selection is written before the paper check, and the check runs only
                // for the ADF, so a flatbed scan skips it.
                AdjustFeederSetting(feederType);
                if (feederType == ScannerFeederType.Adf &&
                    (Convert.ToUInt32(WiaHelper.GetProperty(_scannerDevice!.Properties, WiaPropertyId.DPS_DOCUMENT_HANDLING_STATUS)) & FeedReady) == 0)
                {
                    return Result.Failed<string, string>(WiaHelper.GetErrorText(ErrorPaperEmpty));
                }

                // Color mode and resolution are written only after the paper check passes, so an
                // empty feeder returns without changing them.
                AdjustColorModeSetting(colorMode);
                AdjustDpiSetting(SnapDpi(scanDpi));

                // The transfer format follows the requested extension, so the saved data matches
                // the file name built next.
                var image = (ImageFile)_scannerItem!.Transfer(WiaHelper.GetFormatId(extension));
                // filePath is a folder. The file name is a local timestamp to the millisecond plus
                // the lowercased extension name, so Png gives a name ending in .png.
                var path = Path.Combine(filePath, $"scan_{DateTime.Now:yyyyMMddHHmmssfff}.{extension.ToString().ToLowerInvariant()}");
                image.SaveFile(path);
                _logger.LogInformation("Scanned to {path}", path);
                return Result.Ok<string, string>(path);
            }
            catch (COMException ex)
            {
                // A COM failure while applying settings, transferring or saving becomes a failed
                // result carrying WIA's text. Other exception types propagate to the caller.
                _logger.LogError(ex, "Scan failed");
                return Result.Failed<string, string>(WiaHelper.GetErrorText((uint)ex.ErrorCode));
            }
        }

        private void AdjustFeederSetting(ScannerFeederType feeder)
        {
            WiaHelper.SetProperty(_scannerDevice!.Properties, WiaPropertyId.DPS_DOCUMENT_HANDLING_SELECT, (int)feeder);
        }

        private void AdjustColorModeSetting(ScannerColorMode colorMode)
        {
            // Color mode is written to the item, not the device, unlike the feeder setting.
            WiaHelper.SetProperty(_scannerItem!.Properties, 6146, (int)colorMode);
        }

        private void AdjustDpiSetting(int scanDpi)
        {
            // Horizontal and vertical resolution are always set to the same value.
            WiaHelper.SetProperty(_scannerItem!.Properties, WiaPropertyId.IPS_XRES, scanDpi);
            WiaHelper.SetProperty(_scannerItem!.Properties, WiaPropertyId.IPS_YRES, scanDpi);
        }

        private int SnapDpi(int requestedDpi)
        {
            // Only values cached by earlier successful probes skip probing. Any other request,
            // even one the device supports, goes through the probe: a first request of 300 tries
            // 300 first because its distance is 0.
            if (!_supportedResolutions.Any(x => x == requestedDpi))
            {
                return GetSupportedDpiClosestToRequest(requestedDpi);
            }

            return requestedDpi;
        }

        private int GetSupportedDpiClosestToRequest(int requestedDpi)
        {
            // OrderBy is stable, so ties keep list order. A request of 250 tries 255 (off by 5),
            // then 200 and 300 (off by 50), then 150.
            var sorted = _availableDpi.OrderBy(x => Math.Abs(x - requestedDpi)).ToList();

            foreach (var test in sorted)
            {
                try
                {
                    // A value counts as supported if writing both resolutions throws nothing. The
                    // accepted value stays set on the item.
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

            // If every candidate is refused, the request is returned unchanged and
            // AdjustDpiSetting then writes it as is.
            return requestedDpi;
        }

        /// <summary>
        /// Serializes the public properties of this instance to JSON.
        /// </summary>
        public override string ToString() => JsonSerializer.Serialize(this);
    }
}

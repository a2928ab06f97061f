/*
 * Lists the WIA scanners on this machine by building one FlatbedScanner per scanner-type device,
 * keeping only those that connected, and sorting them by name.
 */
using WIA;
using TaldaTra.Logic.Interfaces;
using Microsoft.Extensions.Logging;
using TaldaTra.Shared;

namespace TaldaTra.Hardware.Windows
{
    public class ScannerService : IScannerService
    {
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;

        public ScannerService(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<ScannerService>();
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// A new device manager is created on each call, so every call reconnects each scanner and
        /// returns fresh instances instead of reusing earlier ones.
        /// </summary>
        public List<IFlatbedScanner> GetFlatbedScanners() =>
            new DeviceManagerClass()
            .DeviceInfos
            .Cast<DeviceInfo>()
            .Where(x => x.Type == WiaDeviceType.ScannerDeviceType)
            .Select(MapScanners)
            .Where(x => x.IsOk)
            .Select(x => x.Value)
            .OrderBy(x => x.Name)
            .ToList();

        private Result<IFlatbedScanner, string> MapScanners(DeviceInfo scannerInfo)
        {
            try
            {
                var scanner = new FlatbedScanner(
                    _loggerFactory.CreateLogger<FlatbedScanner>(),
                    scannerInfo);

                // A scanner whose constructor caught a COM error is still built, but is dropped
                // here through its IsAvailable flag.
                return scanner.IsAvailable
                    ? Result.Ok<IFlatbedScanner, string>(scanner)
                    : Result.Failed<IFlatbedScanner, string>("Scanner is not available");
            }
            catch (Exception ex)
            {
                // Any other exception from building a scanner is logged and only that device is
                // skipped, so the remaining scanners are still listed.
                _logger.LogError(ex, "Device manager error");
                return Result.Failed<IFlatbedScanner, string>("Device manager error");
            }
        }
    }
}

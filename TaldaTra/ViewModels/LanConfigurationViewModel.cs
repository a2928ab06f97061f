using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using TaldaTra.Helpers;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.ViewModels.Base;

namespace TaldaTra.ViewModels
{
    /// <summary>
    /// IP address and port of the tiny, small and normal LAN label printers, loaded from the
    /// settings; Save keeps each at its position, a blank row as an empty slot.
    /// </summary>
    public class LanConfigurationViewModel : ViewModelBase
    {
        private readonly IHardwareService _hardwareService;
        private readonly ILogger<LanConfigurationViewModel> _logger;
        private string _tinyIpAddress;
        private string _tinyPort;
        private string _smallIpAddress;
        private string _smallPort;
        private string _normalIpAddress;
        private string _normalPort;

        public LanConfigurationViewModel(
            ILogger<LanConfigurationViewModel> logger,
            IHardwareService hardwareService,
            IStorageService storage)
            : base(logger, "LanConfiguration")
        {
            _logger = logger;
            _hardwareService = hardwareService;

            TestTinyCommand = new RelayCommand(() => TestPrint(TinyIpAddress, TinyPort));
            TestSmallCommand = new RelayCommand(() => TestPrint(SmallIpAddress, SmallPort));
            TestNormalCommand = new RelayCommand(() => TestPrint(NormalIpAddress, NormalPort));
            SaveCommand = new RelayCommand(Save);

            _ = Load(storage);
        }

        public string TinyIpAddress { get => _tinyIpAddress; set => Update(ref _tinyIpAddress, value, nameof(TinyIpAddress)); }
        public string TinyPort { get => _tinyPort; set => Update(ref _tinyPort, value, nameof(TinyPort)); }
        public string SmallIpAddress { get => _smallIpAddress; set => Update(ref _smallIpAddress, value, nameof(SmallIpAddress)); }
        public string SmallPort { get => _smallPort; set => Update(ref _smallPort, value, nameof(SmallPort)); }
        public string NormalIpAddress { get => _normalIpAddress; set => Update(ref _normalIpAddress, value, nameof(NormalIpAddress)); }
        public string NormalPort { get => _normalPort; set => Update(ref _normalPort, value, nameof(NormalPort)); }

        public ICommand TestTinyCommand { get; }
        public ICommand TestSmallCommand { get; }
        public ICommand TestNormalCommand { get; }
        public ICommand SaveCommand { get; }

        private void Update(ref string field, string value, string propertyName)
        {
            if (SetProperty(ref field, value))
                UpdateProperty(propertyName);
        }

        private async Task Load(IStorageService storage)
        {
            var lanPrinters = (await storage.GetSettings())?.LanPrintersSettings;
            TinyIpAddress = lanPrinters?.TinyLabel?.IpAddress;
            TinyPort = lanPrinters?.TinyLabel?.Port;
            SmallIpAddress = lanPrinters?.SmallLabel?.IpAddress;
            SmallPort = lanPrinters?.SmallLabel?.Port;
            NormalIpAddress = lanPrinters?.NormalLabel?.IpAddress;
            NormalPort = lanPrinters?.NormalLabel?.Port;
        }

        private void TestPrint(string ipAddress, string port)
        {
            if (string.IsNullOrWhiteSpace(ipAddress) || !int.TryParse(port, out _))
                return;

            try
            {
                _hardwareService.TestPrintLabel(ipAddress, port);
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "LAN label test print to {ip}:{port} failed", ipAddress, port);
            }
        }

        private void Save()
        {
            // The storage maps the list by position: tiny, small, normal. A blank or invalid row
            // keeps its position as an empty slot.
            var printers = new List<LanLabelPrinter>();
            foreach (var (ipAddress, port) in new[] { (TinyIpAddress, TinyPort), (SmallIpAddress, SmallPort), (NormalIpAddress, NormalPort) })
            {
                printers.Add(string.IsNullOrWhiteSpace(ipAddress) || !int.TryParse(port, out _)
                    ? null
                    : new LanLabelPrinter(ipAddress, port));
            }

            _hardwareService.SetLanLabelPrinters(printers);
        }
    }
}

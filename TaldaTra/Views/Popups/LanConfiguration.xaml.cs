using System.Windows;
using Microsoft.Extensions.Logging;

namespace TaldaTra.Views.Popups
{
    public partial class LanConfiguration : Window
    {
        private readonly ILogger<LanConfiguration> _logger;

        public LanConfiguration(ILogger<LanConfiguration> logger)
        {
            _logger = logger;
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _logger.LogInformation("LAN printer configuration saved");
            DialogResult = true;
        }
    }
}

using System.Windows;
using Microsoft.Extensions.Logging;

namespace TaldaTra.Views.Popups
{
    public partial class AlertPopup : Window
    {
        public AlertPopup(ILogger<AlertPopup> logger, string message)
        {
            InitializeComponent();
            MessageText.Text = message;
            logger.LogInformation("Alert: " + message);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}

using System.Windows;
using Microsoft.Extensions.Logging;

namespace TaldaTra.Views.Popups
{
    public partial class WaitPopup : Window
    {
        public WaitPopup(ILogger<WaitPopup> logger)
        {
            InitializeComponent();
            logger.LogInformation("Wait popup shown");
        }
    }
}

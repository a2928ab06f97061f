using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using TaldaTra.Logic.Interfaces;
using TaldaTra.ViewModels;

namespace TaldaTra.Views
{
    public partial class Login : Page
    {
        public Login()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<LoginViewModel>();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.Services.GetRequiredService<ISystemFunctions>().OpenWebsite(e.Uri);
            e.Handled = true;
        }
    }
}

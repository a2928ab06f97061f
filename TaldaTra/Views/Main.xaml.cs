using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TaldaTra.ViewModels;

namespace TaldaTra.Views
{
    public partial class Main : Page
    {
        public Main()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<MainViewModel>();
        }
    }
}

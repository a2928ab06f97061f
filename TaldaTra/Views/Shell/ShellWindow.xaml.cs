using System;
using System.Windows;
using Prism.Events;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Shared.EventArgs;

namespace TaldaTra.Views.Shell
{
    public partial class ShellWindow : Window
    {
        private readonly IPopupDialogService _popupDialogService;

        public ShellWindow(IPopupDialogService popupDialogService, IEventAggregator eventAggregator)
        {
            _popupDialogService = popupDialogService;
            InitializeComponent();

            // The job poller reports a lost connection, and its recovery, through ErrorEvent.
            eventAggregator.GetEvent<ErrorEvent>().Subscribe(data => Dispatcher.Invoke(() =>
            {
                ErrorBanner.Text = data.Error;
                ErrorBanner.Visibility = data.IsError ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// A pinned window stays on top of the others. The scan job reads and sets it from the
        /// job-polling thread, so it goes through the window's dispatcher.
        /// </summary>
        public bool Pin
        {
            get => Dispatcher.Invoke(() => Topmost);
            set => Dispatcher.Invoke(() => Topmost = value);
        }

        public void NavigateTo(string page)
        {
            ContentFrame.Navigate(new Uri(page, UriKind.Relative));
        }

        private void AddLanZebra_Click(object sender, RoutedEventArgs e)
        {
            _popupDialogService.ShowLanConfiguration();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using TaldaTra.Extensions;
using TaldaTra.Hardware.Windows;
using TaldaTra.Hardware.Windows.Helpers;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Services;
using TaldaTra.Services;
using TaldaTra.Shared;
using TaldaTra.Shared.Diagnostics;
using TaldaTra.ViewModels;
using TaldaTra.Views.Shell;

namespace TaldaTra
{
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = @"Global\PellenixHardwareAgent_Wpf_SingleInstance";
        private const string MainLogLayout = @"${date:format=yyyy-MM-dd HH\:mm\:ss.ffff} | ${level:uppercase=true} | ${processid} | ${logger} | ${message}${onexception:inner= ${exception:format=tostring}}";

        private Mutex _singleInstanceMutex;
        private ServiceProvider _services;
        private DiagnosticSession _diagnostics;

        public static IServiceProvider Services => ((App)Current)._services;

        private static string AppVersion =>
            typeof(App).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0.0.0.0";

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A second instance leaves at once, before it could touch the running one's diagnostics.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                Shutdown();
                return;
            }

            ConfigureLogging();
            var diagnosticsLogger = NLog.LogManager.GetLogger("TALDATRA.DIAGNOSTICS");
            _diagnostics = new DiagnosticSession(Guid.NewGuid(), AppVersion, line => diagnosticsLogger.Info(line),
                new FileDiagnosticStateStore(FileDiagnosticStateStore.DefaultDirectory), () => DateTimeOffset.UtcNow,
                () => TimeSpan.FromMilliseconds(Environment.TickCount64), DiagnosticResourceSample.FromCurrentProcess, Environment.ProcessId);

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            UpdateVerification.WriteStartupSentinel(AppVersion);
            _services = ConfigureServices();

            var shell = _services.GetRequiredService<ShellWindow>();
            MainWindow = shell;
            shell.Closing += (_, _) => _diagnostics.RequestExit(ShutdownReason.WindowClose, "shell");
            shell.Show();
            if (e.Args.Contains("--show"))
                shell.ShowWindow();
            shell.NavigateTo("/Views/Login.xaml");

            UpdateVerification.ClearStartupSentinel();
            UpdateVerification.RecordCurrentVersionAsGood(AppVersion);

            // Remembered credentials sign in by themselves and go straight to the main page.
            var authService = _services.GetRequiredService<IAuthService>();
            var login = await authService.Login();
            if (login.IsOk)
            {
                var userService = _services.GetRequiredService<IUserService>();
                await userService.FetchProfile();
                await _services.GetRequiredService<IStoreService>().FetchStores(userService.GetProfile());
                shell.NavigateTo("/Views/Main.xaml");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _diagnostics?.CompleteExit("normal", e.ApplicationExitCode, "app-exit");
            _diagnostics?.Dispose();
            _services?.Dispose();
            _singleInstanceMutex?.Dispose();
            NLog.LogManager.Shutdown();
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            NLog.LogManager.GetLogger(nameof(App)).Fatal(e.Exception, "Unhandled exception");
            _diagnostics?.CompleteExit("fatal", 1, "dispatcher");
        }

        private static void ConfigureLogging()
        {
            var directory = Constants.PellenixApplicationDataPath;
            var configuration = new NLog.Config.LoggingConfiguration();
            var mainLog = new NLog.Targets.FileTarget("main")
            {
                FileName = Path.Combine(directory, "main.log"),
                ArchiveFileName = Path.Combine(directory, "Archive", "main.{#}.log"),
                ArchiveAboveSize = 10 * 1024 * 1024,
                MaxArchiveFiles = 10,
                Layout = MainLogLayout
            };
            configuration.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, mainLog);
            NLog.LogManager.Configuration = configuration;
        }

        private static ServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();
            services.AddLogging(builder => builder.ClearProviders().SetMinimumLevel(LogLevel.Information).AddNLog());
            services.AddSingleton<IEventAggregator, EventAggregator>();
            services.AddSingleton<IRegionManager, RegionManager>();
            services.AddSingleton<IContainerProvider, ServiceProviderContainer>();

            services.AddSingleton<ILorveTraClientFactory, LorveTraClientFactory>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton(provider => provider.GetRequiredService<ILorveTraClientFactory>()
                .Create(provider.GetRequiredService<IAuthService>()));
            services.AddSingleton<IUserService, UserService>();
            services.AddSingleton<IStoreService, StoreService>();
            services.AddSingleton<IStorageService, StorageService>();
            services.AddSingleton<IHardwareService, HardwareService>();
            services.AddSingleton<IUpdateService, UpdateService>();

            services.AddSingleton<ISystemFunctions, SystemFunctions>();
            services.AddSingleton<ISystemUpdater, SystemUpdater>();
            services.AddSingleton<IScannerService, ScannerService>();
            services.AddSingleton<IPrinters, Printers>();
            services.AddSingleton<PrintHtmlHelper>();
            services.AddSingleton<IPrintHtmlHelper>(provider => provider.GetRequiredService<PrintHtmlHelper>());

            services.AddSingleton<IStaDispatcher, StaDispatcher>();
            services.AddSingleton<IToastNotificationService, ToastNotificationService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<IPopupDialogService, PopupDialogService>();

            services.AddSingleton<ShellWindow>();
            services.AddTransient<LoginViewModel>();
            services.AddTransient<MainViewModel>();
            services.AddTransient<LanConfigurationViewModel>();
            return services.BuildServiceProvider();
        }

        private sealed class ServiceProviderContainer : IContainerProvider
        {
            private readonly IServiceProvider _provider;

            public ServiceProviderContainer(IServiceProvider provider)
            {
                _provider = provider;
            }

            public T Resolve<T>() => _provider.GetRequiredService<T>();
        }
    }
}

/*
 * Runs the login screen: it holds the email, password, remember-me, error text and
 * password-visibility values the view binds to, and exposes commands for logging in and toggling
 * password visibility. Logging in checks the fields locally, then calls the auth service. On
 * success it loads the user's profile, then loads stores for that profile, then sends the shell
 * window to the main page. On failure it turns the error type into a message for the user and logs
 * the error.
 */
namespace TaldaTra.ViewModels
{
    using System.Windows.Input;
    using Microsoft.Extensions.Logging;
    using TaldaTra.Helpers;
    using TaldaTra.Logic.Interfaces;
    using TaldaTra.Shared;
    using TaldaTra.ViewModels.Base;
    using TaldaTra.Views.Shell;

    /// <summary>
    /// Login View Model
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private readonly IAuthService _authService;
        private readonly ILogger<LoginViewModel> _logger;
        private readonly ShellWindow _shellWindow;

        private readonly IUserService _userService;
        private readonly IStoreService _storeService;

        private string _email;
        private string _password;

        private string _errorText;

        private bool _rememberMe;

        private bool _isPasswordVisible;

        public LoginViewModel(
            ILogger<LoginViewModel> logger,
            IAuthService authService,
            IUserService userService,
            IStoreService storeService)
              : base(logger, "Login")
        {
            _logger = logger;
            _authService = authService;
            _userService = userService;
            _storeService = storeService;
            // The main window is cast once, when the view model is built, so it must already be
            // set and must be a ShellWindow. A window of another type throws here. A null window
            // gives null, and the later navigation call then fails.
            _shellWindow = (ShellWindow)App.Current.MainWindow;

            LoginCommand = new RelayCommand(OnLogin);
            TogglePasswordVisibilityCommand = new RelayCommand(TogglePasswordVisibility);
        }

        #region Public Properties

        /// <summary>
        /// Getters for private variables
        /// </summary>
        public string Email
        {
            get => _email;
            set => OnEmailChanged(value);
        }

        public string Password
        {
            get => _password;
            set => OnPasswordChanged(value);
        }

        public string ErrorText
        {
            get => _errorText;
            set => OnErrorTextChanged(value);
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set => OnRememberMeChanged(value);
        }

        public string ForgotPasswordUrl => "https://login.vendor.example/forgot-password";

        public string SupportUrl => "https://support.vendor.example/en";

        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set => OnPasswordVisibleChanged(value);
        }

        /// <summary>
        /// Each property setter sends its value to a handler like this one, which calls SetProperty
        /// and then UpdateProperty. The name string passed to UpdateProperty must match the public
        /// property's name.
        /// </summary>
        private void OnEmailChanged(string value)
        {
            SetProperty(ref _email, value);
            UpdateProperty("Email");
        }

        private void OnPasswordChanged(string value)
        {
            SetProperty(ref _password, value);
            UpdateProperty("Password");
        }

        private void OnErrorTextChanged(string value)
        {
            SetProperty(ref _errorText, value);
            UpdateProperty("ErrorText");
        }

        private void OnRememberMeChanged(bool value)
        {
            SetProperty(ref _rememberMe, value);
            UpdateProperty("RememberMe");
        }

        private void OnPasswordVisibleChanged(bool value)
        {
            SetProperty(ref _isPasswordVisible, value);
            UpdateProperty("IsPasswordVisible");
        }
        #endregion

        #region Public Commands

        /// <summary>
        /// Getters for Commands
        /// </summary>
        public ICommand LoginCommand { get; }

        private async void OnLogin()
        {
            // Clearing the message first means an error from an earlier attempt does not stay on
            // screen during a new one.
            ErrorText = string.Empty;
            // Whitespace counts as blank, so an email of "   " stops here and the auth service is
            // never called.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorText = "Email and Password cannot be blank.";
                return;
            }

            Result<Logic.Models.PellenixTokens, Logic.Models.ErrorResponse> result = await _authService.Login(Email, Password, RememberMe);

            if (result.IsOk)
            {
                // These steps are awaited one after another. FetchStores receives whatever
                // GetProfile returns, so the profile must be fetched first. Navigation happens
                // only after both fetches finish.
                await _userService.FetchProfile();
                await _storeService.FetchStores(_userService.GetProfile());
                _shellWindow.NavigateTo("/Views/Main.xaml");
            }
            else
            {
                // Two known error type codes get fixed messages; any other type shows the message
                // from the error response.
                switch (result.Error.Type)
                {
                    case "NULL_USERNAME_OR_PASSWORD":
                        ErrorText = "Email and Password cannot be blank.";
                        break;
                    case "RELAYED_PING_ERROR":
                        ErrorText = "Email or Password is incorrect.";
                        break;
                    default:
                        ErrorText = result.Error.Message;
                        break;
                }
                // This runs on every failure, whichever message was chosen above.
                _logger.LogError(result.Error.ToString());
            }
        }

        public ICommand TogglePasswordVisibilityCommand { get; }
        /// <summary>
        /// Assigning through the property, not the field, makes the change go through
        /// OnPasswordVisibleChanged like any other set.
        /// </summary>
        private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;
        #endregion
    }
}

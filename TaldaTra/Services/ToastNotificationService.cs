/*
 * Shows Windows toast notifications for information, errors and pending updates, and clears the
 * app's notification history on sign-out. Each Show method builds content with a per-instance
 * conversation id, two text lines and an info or error logo. InternalShowNotification then logs
 * the toast, sets its expiry and hooks activation, failure and dismissal logging before showing
 * it. Activating the update toast's Update button publishes the Update event through the event
 * aggregator.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Prism.Events;
using System;
using System.IO;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Shared;
using TaldaTra.Shared.EventArgs;
using TaldaTra.Shared.Resources;
using Windows.UI.Notifications;

namespace TaldaTra.Services;

public class ToastNotificationService : IToastNotificationService
{
    private const string ButtonActionKeyArgument = "ButtonAction";
    private const string ButtonUpdateValue = "Update";
    private const string ButtonDismissValue = "Dismiss";
    private readonly int _conversationId;
    private readonly IEventAggregator _eventAggregator;
    private readonly Uri _imageErrorUri;
    private readonly Uri _imageInfoUri;
    private readonly ILogger<ToastNotificationService> _logger;
    private readonly IStaDispatcher _staDispatcher;

    public ToastNotificationService(
        ILogger<ToastNotificationService> logger,
        IEventAggregator eventAggregator,
        IStaDispatcher staDispatcher)
    {
        _logger = logger;
        _eventAggregator = eventAggregator;
        _staDispatcher = staDispatcher;

        // On sign-out, every toast this app has shown is removed from the notification history.
        eventAggregator.GetEvent<SignOut>().Subscribe(ClearAllNotifications);

        var imageInfoPath = Path.Combine(Constants.Core.BaseDir, @"Resources\ToastLogo.png");
        var imageErrorPath = Path.Combine(Constants.Core.BaseDir, @"Resources\ToastLogoError.png");

        _imageInfoUri = new Uri(imageInfoPath);
        _imageErrorUri = new Uri(imageErrorPath);
        // Random.Next excludes its upper bound, so the id falls between 0 and 9998; it stays fixed
        // for this instance and is sent with every toast.
        _conversationId = new Random().Next(0, 9999);
    }

    public void ShowInfo(string title, string content, int displayTime = 5)
    {
        // Info toasts use the short on-screen duration, while errors and update prompts use the
        // long one.
        var toastContent = new ToastContentBuilder()
            .AddArgument("conversationId", _conversationId)
            .AddText(title)
            .AddText(content)
            .AddAppLogoOverride(_imageInfoUri)
            .SetToastDuration(ToastDuration.Short);

        InternalShowNotification(toastContent, displayTime);
    }

    public void ShowError(string title, string content, int displayTime = 5)
    {
        var toastContent = new ToastContentBuilder()
            .AddArgument("conversationId", _conversationId)
            .AddText(title)
            .AddText(content)
            .AddAppLogoOverride(_imageErrorUri)
            .SetToastDuration(ToastDuration.Long);

        InternalShowNotification(toastContent, displayTime);
    }

    public void ShowUpdateInformation(int displayTime = 5)
    {
        // The two buttons carry ButtonAction=Update or ButtonAction=Dismiss as arguments, which
        // NotificationEventHandler inspects on activation.
        var toastContent = new ToastContentBuilder()
            .AddArgument("conversationId", _conversationId)
            .AddText("Updater")
            .AddText(PellenixResource.NewVersionWaitingToInstall)
            .AddAppLogoOverride(_imageInfoUri)
            .SetToastDuration(ToastDuration.Long)
            .AddButton(new ToastButton().SetContent(PellenixResource.UpdateNow).AddArgument(ButtonActionKeyArgument, ButtonUpdateValue))
            .AddButton(new ToastButton().SetContent(PellenixResource.Dismiss).AddArgument(ButtonActionKeyArgument, ButtonDismissValue));

        InternalShowNotification(toastContent, displayTime);
    }

    public void ClearAllNotifications()
    {
        _logger.LogInformation("Toast notification history clear");
        ToastNotificationManagerCompat.History.Clear();
    }

    private void InternalShowNotification(ToastContentBuilder toastContent, int displayTime)
    {
        // Joins the toast's text elements for the log message only.
        var toastContentText = string.Join(", ", toastContent.Content.Visual.BindingGeneric.Children);
        // displayTime is in minutes and zero falls back to 5, so the default of 5 gives an expiry
        // five minutes from now; only zero is replaced.
        displayTime = (displayTime == 0) ? 5 : displayTime;
        var displayTill = DateTimeOffset.Now.AddMinutes(displayTime);
        var logMessageSuffix = $"toast notification - {toastContentText}, {displayTill}";

        _logger.LogInformation("Show {logMessageSuffix}", logMessageSuffix);

        // After ExpirationTime passes, the toast is removed from the notification center.
        var toastNotification = new ToastNotification(toastContent.GetXml())
        {
            ExpirationTime = displayTill
        };

        toastNotification.Activated += (sender, args) =>
        {
            _logger.LogInformation("Activation {logMessageSuffix}", logMessageSuffix);
            NotificationEventHandler(args);
        };

        toastNotification.Failed += (_, args) =>
        {
            _logger.LogWarning(args.ErrorCode, "Failed {logMessageSuffix}", logMessageSuffix);
        };

        toastNotification.Dismissed += (_, args) =>
        {
            _logger.LogInformation("Dismissed: {reason}, {logMessageSuffix}", args.Reason, logMessageSuffix);
        };

        ToastNotificationManager.CreateToastNotifier().Show(toastNotification);
    }

    private void NotificationEventHandler(object args)
    {
        // Activated delivers its arguments as an object, so anything other than
        // ToastActivatedEventArgs is ignored.
        if (args is not ToastActivatedEventArgs arguments)
            return;

        // Matches the argument text ButtonAction=Update; the Dismiss button and a click on the
        // toast body publish nothing.
        if (arguments.Arguments.Contains(ButtonActionKeyArgument + "=" + ButtonUpdateValue))
        {
            _eventAggregator.GetEvent<Update>().Publish();
        }
    }
}

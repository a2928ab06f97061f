/*
 * Creates and shows popup windows and gives each one a logger from the factory. Alerts, questions
 * and LAN configuration open as modal dialogs. The wait popup is modeless and tracked in a field
 * so that only one is open at a time. ShowWait and CloseWait do their work synchronously and
 * return an already completed task.
 */
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using System;
using System.Threading.Tasks;
using TaldaTra.Logic.Interfaces;
using TaldaTra.ViewModels;
using TaldaTra.Views.Popups;

namespace TaldaTra.Services;

public class PopupDialogService : IPopupDialogService
{
    private readonly IContainerProvider _containerProvider;
    private readonly ILoggerFactory _loggerFactory;
    private WaitPopup _waitPopup;

    public PopupDialogService(ILoggerFactory loggerFactory, IContainerProvider containerProvider)
    {
        _loggerFactory = loggerFactory;
        _containerProvider = containerProvider;
    }

    public void ShowAlert(string message, Exception? exceptionMessage = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The exception's message is appended on a new line, so "Save failed" plus "Disk full"
        // becomes two lines; a null or blank message adds nothing.
        if (!string.IsNullOrWhiteSpace(exceptionMessage?.Message))
            message = $"{message}\n{exceptionMessage.Message}";

        var logger = _loggerFactory.CreateLogger<AlertPopup>();
        var alert = new AlertPopup(logger, message);
        alert.ShowDialog();
    }

    public bool ShowQuestion(string question)
    {
        if (string.IsNullOrWhiteSpace(question))
            return false;

        var logger = _loggerFactory.CreateLogger<QuestionPopup>();
        var answer = new QuestionPopup(logger, question);

        // A dialog that closes with a null result counts as a no.
        return answer.ShowDialog() ?? false;
    }

    public bool ShowLanConfiguration()
    {
        var logger = _loggerFactory.CreateLogger<LanConfiguration>();
        var viewModel = _containerProvider.Resolve<LanConfigurationViewModel>();
        var view = new LanConfiguration(logger)
        {
            DataContext = viewModel
        };

        return view.ShowDialog() ?? false;
    }

    public Task ShowWait()
    {
        // A second ShowWait while one is open does nothing; CloseWait clears the field so the next
        // call creates a new popup.
        if (_waitPopup != null)
            return Task.CompletedTask;

        var logger = _loggerFactory.CreateLogger<WaitPopup>();
        _waitPopup = new WaitPopup(logger);
        _waitPopup.Show();

        return Task.CompletedTask;
    }

    public Task CloseWait()
    {
        if (_waitPopup == null)
            return Task.CompletedTask;

        _waitPopup.Close();
        _waitPopup = null;

        return Task.CompletedTask;
    }
}

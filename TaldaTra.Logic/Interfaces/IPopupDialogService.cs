/*
 * Modal prompts: alerts, yes/no questions, LAN configuration, and a wait indicator that is shown
 * and closed separately.
 */
namespace TaldaTra.Logic.Interfaces;

public interface IPopupDialogService
{
    void ShowAlert(string message, Exception? exceptionMessage = null);
    bool ShowQuestion(string question);
    bool ShowLanConfiguration();
    Task ShowWait();
    Task CloseWait();
}

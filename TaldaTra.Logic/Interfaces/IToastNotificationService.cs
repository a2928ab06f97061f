/*
 * Shows info, error and update toasts, each with a displayTime that defaults to 5, and clears all
 * of them.
 */
namespace TaldaTra.Logic.Interfaces;

public interface IToastNotificationService
{
    void ShowInfo(string title, string content, int displayTime=5);
    void ShowError(string title, string content, int displayTime=5);
    void ClearAllNotifications();
    void ShowUpdateInformation(int displayTime=5);
}

/*
 * Results of the update prompt and of the scheduled-update countdown.
 */
namespace TaldaTra.Shared;

public enum UpdateDialogResult
{
    UpdateNow,
    RemindMeLater,
    ScheduleUpdate
}

public enum ScheduledUpdateCountdownResult
{
    TimedOut,
    UpdateNow,
    Reschedule
}

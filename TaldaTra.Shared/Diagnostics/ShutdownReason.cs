/*
 * Exit request reasons, passed through SafeReason before being stored in state and events.
 */
namespace TaldaTra.Shared.Diagnostics;
public enum ShutdownReason
{
    Unknown,
    WindowClose,
    UiExit,
    ApplicationRequested,
    Update,
    Rollback,
    UpdateTarget,
    FatalException,
    SessionEnding,
    DuplicateInstance,
    UserAgreementDeclined
}

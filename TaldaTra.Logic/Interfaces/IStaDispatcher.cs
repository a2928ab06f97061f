/*
 * Contract for handing over an action to be run; the implementation chooses the thread and the
 * timing.
 */
namespace TaldaTra.Logic.Interfaces;

public interface IStaDispatcher
{
    void Dispatch(Action action);
}

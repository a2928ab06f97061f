/*
 * Runs actions on the WPF application's UI thread.
 */
using System;
using System.Windows;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Services;

public class StaDispatcher : IStaDispatcher
{
    /// <summary>
    /// Invoke blocks the caller until the action has finished running.
    /// </summary>
    public void Dispatch(Action action)
        => Application.Current.Dispatcher.Invoke(action);
}

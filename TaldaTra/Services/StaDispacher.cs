using System;
using System.Windows;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Services;

public class StaDispacher : IStaDispacher
{
    public void Dispach(Action action)
        => Application.Current.Dispatcher.Invoke(action);
}

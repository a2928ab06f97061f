namespace TaldaTra.Logic.Interfaces;

public interface IStaDispacher
{
    void Dispach(Action action);
}

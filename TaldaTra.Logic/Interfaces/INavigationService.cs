/*
 * Navigates the UI to a view identified only by its string name.
 */
namespace TaldaTra.Logic.Interfaces;

public interface INavigationService
{
    void RequestNavigate(string viewName);
}

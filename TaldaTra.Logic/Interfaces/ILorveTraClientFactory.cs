/*
 * Builds a LorveTra client from an auth service supplied on each call.
 */
namespace TaldaTra.Logic.Interfaces;

public interface ILorveTraClientFactory
{
    ILorveTraClient Create(IAuthService authService);
}

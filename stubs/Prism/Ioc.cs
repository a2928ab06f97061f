// Stand-in for Prism.Ioc: resolves a type from the container the application builds.
namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }
}

/*
 * Host machine identity, plus opening a local file or a web address.
 */
namespace TaldaTra.Logic.Interfaces;

public interface ISystemFunctions
{
    string MachineId {get; }
    string MachineName {get; }
    void OpenFile(string filePath);
    void OpenWebsite(Uri website);
}

/*
 * Minimal identity every device exposes: its hardware kind, display name and identifier.
 */
using TaldaTra.Logic.Enums;

namespace TaldaTra.Logic.Interfaces;

public interface IDevice
{
    HardwareType Type { get; }
    string Name { get; }
    string Id { get; }
}

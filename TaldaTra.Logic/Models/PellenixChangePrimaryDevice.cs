/*
 * Pairs a device with an optional label size; leaving out the size in the constructor sets
 * LabelSize to null.
 */
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Logic.Models;

public class PellenixChangePrimaryDevice
{

    public PellenixChangePrimaryDevice(IDevice device, LabelSize? labelSize = null)
    {
        Device = device;
        LabelSize = labelSize;
    }

    public IDevice Device { get; set; }
    public LabelSize? LabelSize { get; set; }
}

/*
 * Wraps a HardwareRole and derives its fixed text code on each read, so Name follows Type even
 * after Type is reassigned.
 */
using System;

namespace TaldaTra.Logic.Models
{
    public class PellenixHardwareRole
    {
        public PellenixHardwareRole(HardwareRole type)
        {
            Type = type;
        }

        public HardwareRole Type { get; set; }

        public string Name
        {
            get { return GetRoleName(); }
        }

        private string GetRoleName()
        {
            // Values outside the listed members, such as an integer cast to HardwareRole, throw
            // ArgumentOutOfRangeException.
            return Type switch
            {
                HardwareRole.FlatBed => "FLAT_BED",
                HardwareRole.Receipt => "RECEIPT",
                HardwareRole.Zebra => "ZEBRA",
                HardwareRole.ZebraLarge => "ZEBRA_LARGE",
                HardwareRole.ZebraNormal => "ZEBRA_NORMAL",
                HardwareRole.ZebraTiny => "ZEBRA_TINY",
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
    }
}

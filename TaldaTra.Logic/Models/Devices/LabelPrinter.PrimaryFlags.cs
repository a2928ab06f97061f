/*
 * Label printer device whose Id and Name change only through the constructor or subclasses; Type
 * is always PrinterLabel.
 */
using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Logic.Models.Devices
{
    public partial class LabelPrinter : IDevice
    {
        /// <summary>
        /// Primary flags default to false and are independent of each other.
        /// </summary>
        public bool IsPrimaryTiny { get; set; }

        public bool IsPrimaryLarge { get; set; }

        public bool IsPrimaryNormal { get; set; }
    }
}

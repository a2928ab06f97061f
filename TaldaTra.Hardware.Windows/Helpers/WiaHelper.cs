/*
 * Helpers for a WIA scan. They read and write device properties by numeric id, pick the transfer
 * format string for an image extension, and turn a WIA error code into text from the WiaErrorCode
 * resources. Any extension the switch does not list gets one fallback format, and any unknown code
 * gets the general error text. A COM error's HResult is an int, so it needs an unchecked cast to
 * uint before it can match these codes.
 */
using TaldaTra.Hardware.Windows.Resources;
using TaldaTra.Logic.Enums;
using WIA;

namespace TaldaTra.Hardware.Windows.Helpers
{
    /// <summary>
    /// WIA property identifiers the scanner sets and reads.
    /// </summary>
    public static class WiaPropertyId
    {
        /// <summary>
        /// Ids for document-handling status and selection and for horizontal and vertical
        /// resolution, passed to the helpers below as they stand.
        /// </summary>
        public const int DPS_DOCUMENT_HANDLING_STATUS = 3087;
        public const int DPS_DOCUMENT_HANDLING_SELECT = 3088;
        public const int IPS_XRES = 6147;
        public const int IPS_YRES = 6148;
    }

    public static class WiaHelper
    {
        /// <summary>
        /// The interop signatures take both the id and the value by ref as object, so each is boxed
        /// into a local parameter before the call.
        /// </summary>
        public static void SetProperty(Properties properties, object propertyId, object value)
        {
            properties.get_Item(ref propertyId).set_Value(ref value);
        }

        /// <summary>
        /// Returns the property's value boxed as object; the caller casts it to the type the
        /// property holds.
        /// </summary>
        public static object GetProperty(Properties properties, object propertyId)
        {
            return properties.get_Item(ref propertyId).get_Value();
        }

        /// <summary>
        /// The WIA transfer format for an image extension.
        /// </summary>
        public static string GetFormatId(ImageExtension extension) => extension switch
        {
            ImageExtension.Bmp => "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}",
            ImageExtension.Jpeg => "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
            ImageExtension.Gif => "{B96B3CB0-0728-11D3-9D7B-0000F81EF32E}",
            ImageExtension.Tiff => "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}",
            _ => "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}"
        };

        /// <summary>
        /// The text for a WIA error code, or the general error for a code it does not know.
        /// </summary>
        public static string GetErrorText(uint errorCode) => errorCode switch
        {
            0x80210002 => WiaErrorCode.WIA_ERROR_PAPER_JAM,
            0x80210003 => WiaErrorCode.WIA_ERROR_PAPER_EMPTY,
            0x80210004 => WiaErrorCode.WIA_ERROR_PAPER_PROBLEM,
            0x80210005 => WiaErrorCode.WIA_ERROR_OFFLINE,
            0x80210006 => WiaErrorCode.WIA_ERROR_BUSY,
            0x80210007 => WiaErrorCode.WIA_ERROR_WARMING_UP,
            0x80210008 => WiaErrorCode.WIA_ERROR_USER_INTERVENTION,
            0x80210009 => WiaErrorCode.WIA_ERROR_ITEM_DELETED,
            0x8021000A => WiaErrorCode.WIA_ERROR_DEVICE_COMMUNICATION,
            0x8021000B => WiaErrorCode.WIA_ERROR_INVALID_COMMAND,
            0x8021000C => WiaErrorCode.WIA_ERROR_INCORRECT_HARDWARE_SETTING,
            0x8021000D => WiaErrorCode.WIA_ERROR_DEVICE_LOCKED,
            0x8021000E => WiaErrorCode.WIA_ERROR_EXCEPTION_IN_DRIVER,
            0x8021000F => WiaErrorCode.WIA_ERROR_INVALID_DRIVER_RESPONSE,
            0x80210015 => WiaErrorCode.WIA_S_NO_DEVICE_AVAILABLE,
            0x80210016 => WiaErrorCode.WIA_ERROR_COVER_OPEN,
            0x80210017 => WiaErrorCode.WIA_ERROR_LAMP_OFF,
            0x80210020 => WiaErrorCode.WIA_ERROR_MULTI_FEED,
            0x80210021 => WiaErrorCode.WIA_ERROR_MAXIMUM_PRINTER_ENDORSER_COUNTER,
            0x80210064 => WiaErrorCode.WIA_CANCELLED,
            _ => WiaErrorCode.WIA_ERROR_GENERAL_ERROR
        };
    }
}

namespace TaldaTra.Hardware.Windows.Resources {
    /// <summary>
    ///   Класс ресурса со строготипизированными ссылками на данные для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class WiaErrorCode {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal WiaErrorCode() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, используемый этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TaldaTra.Hardware.Windows.Resources.WiaErrorCode", typeof(WiaErrorCode).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents the user&apos;s cancellation 
        ///of a scan or capture operation.
        /// </summary>
        internal static string WIA_CANCELLED {
            get {
                return ResourceManager.GetString("WIA_CANCELLED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a busy device.
        /// </summary>
        internal static string WIA_ERROR_BUSY {
            get {
                return ResourceManager.GetString("WIA_ERROR_BUSY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a cover open error. The user should close the cover.
        /// </summary>
        internal static string WIA_ERROR_COVER_OPEN {
            get {
                return ResourceManager.GetString("WIA_ERROR_COVER_OPEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a communication error between the service and the device.
        /// </summary>
        internal static string WIA_ERROR_DEVICE_COMMUNICATION {
            get {
                return ResourceManager.GetString("WIA_ERROR_DEVICE_COMMUNICATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a locked device. This error usually occurs when an application attempts to preview, download, or upload data while the device is locked.
        /// </summary>
        internal static string WIA_ERROR_DEVICE_LOCKED {
            get {
                return ResourceManager.GetString("WIA_ERROR_DEVICE_LOCKED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an exception in a driver.
        /// </summary>
        internal static string WIA_ERROR_EXCEPTION_IN_DRIVER {
            get {
                return ResourceManager.GetString("WIA_ERROR_EXCEPTION_IN_DRIVER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a general error.
        /// </summary>
        internal static string WIA_ERROR_GENERAL_ERROR {
            get {
                return ResourceManager.GetString("WIA_ERROR_GENERAL_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an incorrect setting on the hardware.
        /// </summary>
        internal static string WIA_ERROR_INCORRECT_HARDWARE_SETTING {
            get {
                return ResourceManager.GetString("WIA_ERROR_INCORRECT_HARDWARE_SETTING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an incorrect or illegal command.
        /// </summary>
        internal static string WIA_ERROR_INVALID_COMMAND {
            get {
                return ResourceManager.GetString("WIA_ERROR_INVALID_COMMAND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an invalid driver response.
        /// </summary>
        internal static string WIA_ERROR_INVALID_DRIVER_RESPONSE {
            get {
                return ResourceManager.GetString("WIA_ERROR_INVALID_DRIVER_RESPONSE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an item not found in the item tree.
        /// </summary>
        internal static string WIA_ERROR_ITEM_DELETED {
            get {
                return ResourceManager.GetString("WIA_ERROR_ITEM_DELETED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a lamp error. This error can occur in some scanners, for example, when the scanner lamp is burned out.
        /// </summary>
        internal static string WIA_ERROR_LAMP_OFF {
            get {
                return ResourceManager.GetString("WIA_ERROR_LAMP_OFF", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на 
        ///represents an error where the printer is trying to endorse a page that has reached its total count.
        /// </summary>
        internal static string WIA_ERROR_MAXIMUM_PRINTER_ENDORSER_COUNTER {
            get {
                return ResourceManager.GetString("WIA_ERROR_MAXIMUM_PRINTER_ENDORSER_COUNTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a multifeed error.
        /// </summary>
        internal static string WIA_ERROR_MULTI_FEED {
            get {
                return ResourceManager.GetString("WIA_ERROR_MULTI_FEED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents an offline device.
        /// </summary>
        internal static string WIA_ERROR_OFFLINE {
            get {
                return ResourceManager.GetString("WIA_ERROR_OFFLINE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a paper empty error.
        /// </summary>
        internal static string WIA_ERROR_PAPER_EMPTY {
            get {
                return ResourceManager.GetString("WIA_ERROR_PAPER_EMPTY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a paper jam.
        /// </summary>
        internal static string WIA_ERROR_PAPER_JAM {
            get {
                return ResourceManager.GetString("WIA_ERROR_PAPER_JAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a general paper error.
        /// </summary>
        internal static string WIA_ERROR_PAPER_PROBLEM {
            get {
                return ResourceManager.GetString("WIA_ERROR_PAPER_PROBLEM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a user intervention error.
        /// </summary>
        internal static string WIA_ERROR_USER_INTERVENTION {
            get {
                return ResourceManager.GetString("WIA_ERROR_USER_INTERVENTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents a scanning device that is warming up.
        /// </summary>
        internal static string WIA_ERROR_WARMING_UP {
            get {
                return ResourceManager.GetString("WIA_ERROR_WARMING_UP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на represents the absence of a device if the caller has allowed the device selection dialog to be displayed for selecting the device.
        /// </summary>
        internal static string WIA_S_NO_DEVICE_AVAILABLE {
            get {
                return ResourceManager.GetString("WIA_S_NO_DEVICE_AVAILABLE", resourceCulture);
            }
        }
    }
}

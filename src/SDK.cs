/*
 * Holds the process-wide state shared by the SDK wrappers: the mutex that serializes native calls,
 * the return code constants, connection settings, and the notify events with their internal
 * trigger properties. The static constructor starts the USB connection check the first time the
 * class is used, and IsConnectionChecking later starts or stops it only when its value actually
 * changes. The interval settings are clamped so they never drop below 1000.
 */
using System;
using System.Threading;

namespace BriraTia {
    public class SDK {

        #region static variable
        /// <summary>
        /// One unnamed mutex for the whole process; the thread that calls WaitOne must be the one
        /// that calls ReleaseMutex.
        /// </summary>
        internal static Mutex mut = new Mutex();

        /// <summary>
        /// IsConnectionChecking starts true, so the connection check runs from the first use of
        /// the SDK.
        /// </summary>
        static SDK() {
            // Static field initializers run before this body, so _IsConnectionChecking already
            // holds true here although it is declared further down.
            if (_IsConnectionChecking == true) {
                Device.StartUsbConnectionCheck();
            }
        }
        #endregion

        #region Return Code Defined
        /// <summary>
        /// Return codes are get-only properties over constants, so they cannot be reassigned;
        /// RETURN_USB_BUSY is visible only inside the assembly.
        /// </summary>
        public static int RETURN_PASS {
            get {
                return 0;
            }
        }
        public static int RETURN_FAIL {
            get {
                return -1;
            }
        }
        public static int RETURN_NULL {
            get {
                return -2;
            }
        }
        internal static int RETURN_USB_BUSY {
            get {
                return -3;
            }
        }
        #endregion
        
        #region Available SDK variable
        private static bool _IsConnectionChecking = true;
        public static bool IsConnectionChecking {
            get {
                return _IsConnectionChecking;
            }

            set {
                // Only a change of value calls Device, so setting true twice starts the check
                // once. The Device call runs before the field is updated.
                if (value == true && _IsConnectionChecking == false) {
                    Device.StartUsbConnectionCheck();
                }

                else if(value == false && _IsConnectionChecking == true) {
                    Device.StopUsbConnectionCheck();
                }

                _IsConnectionChecking = value;
            }
        }
        /// <summary>
        /// When false, every Send* trigger below does nothing, so events are dropped, not queued.
        /// </summary>
        public static bool IsEnableNotify { get; set; } = true;
        public static bool IsUsbConnectionBusy { get; internal set; }
        public static bool AutoSearch = false;

        private static int _connectionCheckInterval = 2000;
        public static int ConnectionCheckInterval {
            get {
                return _connectionCheckInterval;
            }
            set {
                // Values below 1000 are raised to 1000: 500 stores 1000, while 1500 is kept.
                if (value < 1000) {
                    _connectionCheckInterval = 1000;
                    return;
                }
                _connectionCheckInterval = value;
            }
        }

        private static int _DeviceOpenDeley = 1000;
        public static int DeviceOpenDeley {
            get {
                return _DeviceOpenDeley;
            }
            set {
                // Same floor as ConnectionCheckInterval, so the default of 1000 is also the
                // smallest value.
                if (value < 1000) {
                    _DeviceOpenDeley = 1000;
                    return;
                }
                _DeviceOpenDeley = value;
            }
        }
        #endregion

        #region Available Notify Event
        /// <summary>
        /// Static events keep their handlers for the life of the process until they are removed
        /// with -=.
        /// </summary>
        public static event Action<string> OnBeginConnectingDevice = null;
        public static event Action<string> OnDeviceConnected = null;
        public static event Action<bool> OnDeviceConnectionLost = null;
        public static event Action OnDeviceFound = null;
        public static event Action<string> OnDeviceError = null;
        public static event Action OnErrorStatusFound = null;
        public static event Action OnBeginScan = null;
        public static event Action OnScanCompleted = null;
        public static event Action OnUSBConnectionBusy = null;
        public static event Action OnButtonScan = null;
        #endregion

        #region Invoke Available Notify Event
        /// <summary>
        /// The Send* members are write-only triggers. Assigning one fires the matching event, but
        /// only while IsEnableNotify is true and a handler is subscribed. For the parameterless
        /// events the assigned value is ignored.
        /// </summary>
        internal static string SendBeginConnectingDevice {
            set {
                if (IsEnableNotify == true) {
                    OnBeginConnectingDevice?.Invoke(value);
                }
            }
        }
        internal static string SendDeviceConnected {
            set {
                if (IsEnableNotify == true) {
                    OnDeviceConnected?.Invoke(value);
                }
            }
        }
        /// <summary>
        /// Despite the name, this raises OnDeviceConnectionLost and passes the assigned bool to its
        /// handlers.
        /// </summary>
        internal static bool SendDeviceDisconnectedEventWithError {
            set {
                if (IsEnableNotify == true) {
                    OnDeviceConnectionLost?.Invoke(value);
                }
            }
        }
        internal static bool SendDeviceFound {
            set {
                if (IsEnableNotify == true) {
                    OnDeviceFound?.Invoke();
                }
            }
        }
        internal static string SendDeviceError {
            set {
                if (IsEnableNotify == true) {
                    OnDeviceError?.Invoke(value);
                }
            }
        }
        internal static bool SendErrorStatusFound {
            set {
                if (IsEnableNotify == true) {
                    OnErrorStatusFound?.Invoke();
                }
            }
        }
        internal static bool SendBeginScan {
            set {
                if (IsEnableNotify == true) {
                    OnBeginScan?.Invoke();
                }
            }
        }
        internal static bool SendScanCompleted {
            set {
                if (IsEnableNotify == true) {
                    OnScanCompleted?.Invoke();
                }
            }
        }
        internal static bool SendUSBConnectionBusy {
            set {
                if (IsEnableNotify == true) {
                    OnUSBConnectionBusy?.Invoke();
                }
            }
        }
        /// <summary>
        /// Like the other triggers it has no getter, so it can only be assigned, never read.
        /// </summary>
        internal static bool SendButtonScan {
            set {
                if (IsEnableNotify == true) {
                    OnButtonScan?.Invoke();
                }
            }
        }
        #endregion
    }
}

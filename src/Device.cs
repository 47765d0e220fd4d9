/*
 * Follows the spectrometer from a background check: a one-shot timer runs UsbConnectionCheck,
 * which, when no scan holds SDK.mut, either polls a connected device for loss and button scans or
 * searches for a device and opens it. ConnectDevice replaces DevInfo, Calib_Coeffs and the
 * connected identifier only after a successful open. Every change is handed to the SDK through its
 * Send members rather than raised here. StartUsbConnectionCheck must run before anything is found,
 * and the static flags it uses are shared by the timer thread and callers.
 */
using log4net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace BriraTia
{
    /// <summary>
    /// The connected spectrometer: its info and calibration, its error status and the USB
    /// connection check. Each method holds SDK.mut around its native call.
    /// </summary>
    public class Device
    {
        private const string DLL_FILE_NAME = "isccpp";
        private static readonly ILog logFile = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled by ref from native code, so the layout must match byte for byte: Pack = 1 gives
        /// 32 + 8 + 4 + 2 + 2 = 48 bytes. A ByValTStr keeps its last place for the terminating
        /// null, so ModelName holds at most 31 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct DeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string SerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string ModelIdentifier;
            public ushort MinWavelength;
            public ushort MaxWavelength;
        }

        /// <summary>
        /// PixelToWavelength gives nm = c0 + c1·column + c2·column².
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CalibCoeffs
        {
            /// <summary>
            /// Example: PixelToWavelength {890, 1, 0} puts column 10 at 890 + 1·10 = 900 nm.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public double[] ShiftVector;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public double[] PixelToWavelength;
        }

        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_Enumerate", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_Enumerate();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_Open", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_Open();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_IsConnected", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_IsConnected();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_GetDeviceInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_GetDeviceInfo(ref DeviceInfo info);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_GetCalibStruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_GetCalibStruct(ref CalibCoeffs coeffs);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_ReadErrorStatusAndCode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_ReadErrorStatusAndCode(ref uint status, ref uint code);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Device_GetButtonScanStatus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Device_GetButtonScanStatus();

        /// <summary>
        /// Fields, not properties: Scan fills them by ref from a scan or a file read.
        /// </summary>
        public static DeviceInfo DevInfo;
        public static CalibCoeffs Calib_Coeffs;

        public static uint ErrorStatus { get; internal set; }
        public static uint ErrorCode { get; internal set; }

        /// <summary>
        /// Rearmed only at the end of each callback, so a long round, such as ConnectDevice
        /// sleeping DeviceOpenDeley, never overlaps the next one; null while stopped.
        /// </summary>
        private static Timer usbTimer = null;
        /// <summary>
        /// Makes Stop and the callback's rearm exclusive, so a round that is already running cannot
        /// restart a stopped check.
        /// </summary>
        private static readonly object timerLock = new object();
        /// <summary>
        /// Lets the first round after a start search for a device even when SDK.AutoSearch is off.
        /// </summary>
        private static bool isFirstCheck = true;
        /// <summary>
        /// Set only after a successful open and cleared when IsConnected reports a loss; it decides
        /// whether a round polls or searches.
        /// </summary>
        private static bool isDeviceConnected = false;
        private static string connectedModelIdentifier = "";

        /// <summary>
        /// true: the identifier in DevInfo, which holds the file's device after a file is read.
        /// false: the identifier of the device the connection check connected, "" when none.
        /// </summary>
        public static string Get_Model_Identifier(bool IsFromSavedFile)
        {
            if (IsFromSavedFile)
                return DevInfo.ModelIdentifier ?? "";
            return connectedModelIdentifier;
        }

        public static bool IsConnected()
        {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Device_IsConnected();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Device Is Connected Result = {0}", Code);
            logFile.InfoFormat("Device Is Connected Result = {0}", Code);

            // Only a native result of 1 counts as connected; any other value gives false.
            return Code == 1;
        }

        /// <summary>
        /// Keeps the status and code in ErrorStatus and ErrorCode; a non-zero status raises
        /// OnErrorStatusFound. Returns the native result.
        /// </summary>
        public static int ReadErrorStatusAndCode()
        {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            uint status = 0, code = 0;
            SDK.mut.WaitOne();
            int Ret = API_Device_ReadErrorStatusAndCode(ref status, ref code);
            SDK.mut.ReleaseMutex();
            ErrorStatus = status;
            ErrorCode = code;

            DBG.WriteLine("Ret = {0}, Status = {1}, Code = {2}", Ret, status, code);
            // Results at or above RETURN_PASS are logged as info and lower ones as errors; the
            // status check below runs either way.
            if (Ret >= SDK.RETURN_PASS)
                logFile.InfoFormat("Ret = {0}, Status = {1}, Code = {2}", Ret, status, code);
            else
                logFile.ErrorFormat("Ret = {0}, Status = {1}, Code = {2}", Ret, status, code);

            if (status != 0)
                SDK.SendErrorStatusFound = true;
            return Ret;
        }

        /// <summary>
        /// The first check runs one interval after the start; each check arms the next one.
        /// </summary>
        public static void StartUsbConnectionCheck()
        {
            lock (timerLock)
            {
                isFirstCheck = true;
                // A repeated start keeps the running timer and only resets isFirstCheck, so its
                // next round searches again.
                if (usbTimer == null)
                    usbTimer = new Timer(UsbConnectionCheck, null, SDK.ConnectionCheckInterval, Timeout.Infinite);
            }
        }

        public static void StopUsbConnectionCheck()
        {
            lock (timerLock)
            {
                if (usbTimer != null)
                    usbTimer.Dispose();
                usbTimer = null;
            }
        }

        private static void UsbConnectionCheck(object state)
        {
            // A scan holding the lock makes this round report a busy connection and nothing else.
            if (!SDK.mut.WaitOne(0))
            {
                SDK.IsUsbConnectionBusy = true;
                SDK.SendUSBConnectionBusy = true;
            }
            else
            {
                // The lock is only tested here and released at once, because IsConnected and
                // ConnectDevice take it again around each native call.
                SDK.mut.ReleaseMutex();
                SDK.IsUsbConnectionBusy = false;

                if (isDeviceConnected)
                {
                    if (!IsConnected())
                    {
                        // From here Get_Model_Identifier(false) returns empty until the next
                        // successful connect, while DevInfo and Calib_Coeffs keep the lost
                        // device's values.
                        isDeviceConnected = false;
                        connectedModelIdentifier = "";
                        logFile.Error("Device connection lost");
                        SDK.SendDeviceDisconnectedEventWithError = true;
                    }
                    else
                    {
                        // A scan started from the device's own button; reading the status clears it.
                        SDK.mut.WaitOne();
                        int Status = API_Device_GetButtonScanStatus();
                        SDK.mut.ReleaseMutex();
                        if (Status == 1)
                        {
                            DBG.WriteLine("Button Scan Status = {0}", Status);
                            logFile.InfoFormat("Button Scan Status = {0}", Status);
                            SDK.SendButtonScan = true;
                        }
                    }
                }
                else if (isFirstCheck || SDK.AutoSearch)
                {
                    // Without AutoSearch, a device attached after the first round is found only
                    // once StartUsbConnectionCheck runs again.
                    ConnectDevice();
                }
                // A busy round skips this line, so the first search waits for a round in which the
                // lock was free.
                isFirstCheck = false;
            }

            // Rearming after the work keeps a full interval between the end of one round and the
            // start of the next.
            lock (timerLock)
            {
                if (usbTimer != null)
                    usbTimer.Change(SDK.ConnectionCheckInterval, Timeout.Infinite);
            }
        }

        private static void ConnectDevice()
        {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Num = API_Device_Enumerate();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Device Enumerate Result = {0}", Num);
            logFile.InfoFormat("Device Enumerate Result = {0}", Num);
            // When no device is found nothing is raised, and the next eligible round enumerates
            // again.
            if (Num <= 0)
                return;

            SDK.SendDeviceFound = true;
            Thread.Sleep(SDK.DeviceOpenDeley);

            DeviceInfo info = new DeviceInfo();
            CalibCoeffs coeffs = new CalibCoeffs();
            SDK.mut.WaitOne();
            API_Device_GetDeviceInfo(ref info);
            SDK.mut.ReleaseMutex();
            SDK.SendBeginConnectingDevice = info.ModelName;

            SDK.mut.WaitOne();
            // The open and the info and calibration reads share one hold of the mutex, so no other
            // native call runs between the open and these reads.
            int Ret = API_Device_Open();
            if (Ret == SDK.RETURN_PASS)
            {
                API_Device_GetDeviceInfo(ref info);
                API_Device_GetCalibStruct(ref coeffs);
            }
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Device Open Result = {0}", Ret);
            if (Ret != SDK.RETURN_PASS)
            {
                logFile.ErrorFormat("Device Open Result = {0}", Ret);
                SDK.SendDeviceError = string.Format("Device open failed ({0})", Ret);
                // A failed open leaves DevInfo, Calib_Coeffs and the connected flag as they were,
                // so a later eligible round tries again.
                return;
            }
            logFile.InfoFormat("Device Open Result = {0}", Ret);

            // The statics change only here, from the locals, after a successful open;
            // SendDeviceConnected comes last, after SendDeviceFound and SendBeginConnectingDevice.
            DevInfo = info;
            Calib_Coeffs = coeffs;
            connectedModelIdentifier = info.ModelIdentifier ?? "";
            isDeviceConnected = true;
            SDK.SendDeviceConnected = DevInfo.SerialNumber;
        }
    }
}

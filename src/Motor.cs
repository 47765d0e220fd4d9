/*
 * Wraps the native motor driver calls of isccpp as static methods. Each method logs the call,
 * holds SDK.mut only around the native call so it never overlaps another call guarded by that
 * mutex, logs the returned code as info or error, and turns it into a result. Open, Close, Start
 * and Stop return true only for exactly SDK.RETURN_PASS; IsConnected expects 1 instead, and
 * SetSpeed hands back the raw code.
 */
using log4net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BriraTia
{
    public class Motor {
        private const string DLL_FILE_NAME = "isccpp";
        // API
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Open_Motor_Driver", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Open_Motor_Driver();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Close_Motor_Driver", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Close_Motor_Driver();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Motor_Driver_Status", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Motor_Driver_Status();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Motor_Start", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Motor_Start();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Motor_Stop", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Motor_Stop();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Set_Motor_Speed", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Set_Motor_Speed(byte speed);
        /// <summary>
        /// The logger is named after the declaring type, found by reflection, so its entries sit
        /// under Motor.
        /// </summary>
        private static readonly ILog logFile = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static bool Open() {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            // WaitOne blocks without a timeout until the mutex is free; the owning thread may take
            // it again, since a Mutex is reentrant for its owner.
            SDK.mut.WaitOne();
            int Code = API_Open_Motor_Driver();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Open Motor Driver Result = {0}", Code);
            // Any code of 0 or more is logged as info, but only 0 counts as success below, so a
            // positive code is logged as info and still returns false.
            if (Code >= SDK.RETURN_PASS)
                logFile.InfoFormat("Open Motor Driver Result = {0}", Code);
            else
                logFile.ErrorFormat("Open Motor Driver Result = {0}", Code);

            if (Code == SDK.RETURN_PASS)
                return true;

            return false;
        }
        /// <summary>
        /// Follows the same lock, log and compare steps as Open, with the close call.
        /// </summary>
        public static bool Close() {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Close_Motor_Driver();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Close Motor Driver Result = {0}", Code);
            if (Code >= SDK.RETURN_PASS)
                logFile.InfoFormat("Close Motor Driver Result = {0}", Code);
            else
                logFile.ErrorFormat("Close Motor Driver Result = {0}", Code);

            if (Code == SDK.RETURN_PASS)
                return true;

            return false;


        }
        /// <summary>
        /// Status uses other rules: 1 means connected, and only codes above 0 are logged as info,
        /// so 0 is logged as an error and returns false.
        /// </summary>
        public static bool IsConnected() {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Motor_Driver_Status();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Motor Driver Status Result = {0}", Code);
            if (Code > SDK.RETURN_PASS)
                logFile.InfoFormat("Motor Driver Status Result = {0}", Code);
            else
                logFile.ErrorFormat("Motor Driver Status Result = {0}", Code);

            if (Code == 1)
                return true;

            return false;
        }
        public static bool Start() {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Motor_Start();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Start Motor Result = {0}", Code);
            if (Code >= SDK.RETURN_PASS)
                logFile.InfoFormat("Start Motor Result = {0}", Code);
            else
                logFile.ErrorFormat("Start Motor Result = {0}", Code);

            if (Code == SDK.RETURN_PASS)
                return true;

            return false;
        }
        /// <summary>
        /// Stop mirrors Start: a code of 0 gives true, and any other code, negative or positive,
        /// gives false.
        /// </summary>
        public static bool Stop() {
            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Motor_Stop();
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Stop Motor Result = {0}", Code);
            if (Code >= SDK.RETURN_PASS)
                logFile.InfoFormat("Stop Motor Result = {0}", Code);
            else
                logFile.ErrorFormat("Stop Motor Result = {0}", Code);

            if (Code == SDK.RETURN_PASS)
                return true;

            return false;
        }

        /// <summary>
        /// speed is a byte, so only 0 to 255 can be passed; the code is returned unconverted, so
        /// callers see the exact value, such as -1 for SDK.RETURN_FAIL.
        /// </summary>
        public static int SetSpeed(byte speed) {

            DBG.WriteLine("API Calling...");
            logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Code = API_Set_Motor_Speed(speed);
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("Ret = {0}", Code);
            if (Code >= SDK.RETURN_PASS)
                logFile.InfoFormat("Ret = {0}", Code);
            else
                logFile.ErrorFormat("Ret = {0}", Code);

            return Code;
        }
    }
}

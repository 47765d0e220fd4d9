/*
 * Bridges the application to a native scanning library through P/Invoke and keeps the latest scan
 * and reference results in static properties that the rest of the program reads. Most device
 * wrappers take SDK.mut around the native call and log its return code, treating any value at or
 * above SDK.RETURN_PASS as success. PerformScan runs a scan and then calls GetScanResult, which
 * either copies the result arrays out of the native library into the static lists or, for an
 * external report, parses its scan data and scan configuration sections from CSV. The file import
 * methods load a result into the native library and set Imported_Data_Content_Idx, the bit mask
 * that GetScanResult(true) uses to choose which series to fill. Peak finding, parabolic
 * interpolation and coefficient fitting are pure numeric helpers, and ReadTestReportData parses a
 * report into a separate ScanReportInfo without touching the static state.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using static BriraTia.ScanConfig;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Security.AccessControl;

namespace BriraTia
{
    /// <summary>
    /// Every member is static, so the scan results, reference results and flags below form one
    /// shared set for the whole process, and each new scan or import overwrites what an earlier one
    /// left.
    /// </summary>
    public class Scan
    {
        #region "Data Declaration"
        /// <summary>
        /// Passed straight to the native lamp call as its underlying integer, so the member order
        /// (AUTO 0, ON_SCAN 1, OFF_SCAN 2) is part of the native contract and must not be
        /// rearranged.
        /// </summary>
        public enum LAMP_CONTROL { AUTO, ON_SCAN, OFF_SCAN };

        /// <summary>
        /// Also marshaled by value as 0, 1 and 2. PerformScan stores the chosen member, and
        /// SCAN_REF_NEW both marks a local reference as existing and makes the live path of
        /// GetScanResult leave Absorbance and Reflectance empty.
        /// </summary>
        public enum SCAN_REF_TYPE { SCAN_REF_BUILT_IN, SCAN_REF_PREV, SCAN_REF_NEW };
        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection; each
        /// wrapper writes its call and return code here as well as to DBG.
        /// </summary>
        private static readonly log4net.ILog logFile = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Library name shared by every DllImport in the class, so changing it redirects all entry
        /// points at once.
        /// </summary>
        private const string DLL_FILE_NAME = "isccpp";

        /// <summary>
        /// Fixed format number reported for scan data; it does not depend on any scan.
        /// </summary>
        public static uint ScanDataVersion
        {
            get { return 1; }
        }
        /// <summary>
        /// Filled by GetScanResult from a 128-character buffer on the device path; the report-file
        /// path leaves it unchanged.
        /// </summary>
        public static string ScanSerialNumber { get; internal set; }
        /// <summary>
        /// Point count of the current result: the native length after a device or imported read, or
        /// WaveLength.Count after parsing a report file.
        /// </summary>
        public static int ScanDataLen { get; internal set; } = 0;
        /// <summary>
        /// Buffer handed to the native sensor call, which writes into it in place; its length of
        /// 124 is the room the native side gets, so it must not be shrunk.
        /// </summary>
        public static double[] SensorData { get; internal set; } = new double[124];

        /// <summary>
        /// Six-byte buffer the native date-time call writes into in place.
        /// </summary>
        public static byte[] ScanDateTime { get; internal set; } = new byte[6];
        /// <summary>
        /// Returns the backing field, which GetScanResult replaces with a new instance before each
        /// read and then fills either by reference from the library or from a parsed report.
        /// </summary>
        public static ScanConfig.SlewScanConfig ScanConfigData
        {
            get { return scanConfigData; }
        }
        /// <summary>
        /// Kept as a field rather than an auto-property because it is passed by ref to native
        /// getters, which a property cannot be, and the CSV parser writes into its members
        /// directly.
        /// </summary>
        private static ScanConfig.SlewScanConfig scanConfigData = new ScanConfig.SlewScanConfig();
        /// <summary>
        /// Wavelengths of the current result, one per point; the intensity, absorbance and
        /// reflectance lists are appended in the same pass, so index i refers to the same point in
        /// each list that is filled.
        /// </summary>
        public static List<double> WaveLength { get; internal set; } = new List<double>();
        /// <summary>
        /// Sample counts; values read from a report file are truncated to int, so 1234.9 becomes
        /// 1234.
        /// </summary>
        public static List<int> Intensity { get; internal set; } = new List<int>();
        /// <summary>
        /// Absorbance per point, taken as given or derived from reflectance as -log10(R), so R =
        /// 0.1 gives 1.
        /// </summary>
        public static List<double> Absorbance { get; internal set; } = new List<double>();
        /// <summary>
        /// Full raw sequence from the device path, ScanRawDataLen values long; the report-file path
        /// leaves it empty after the reset.
        /// </summary>
        public static List<double> RawData { get; internal set; } = new List<double>();
        /// <summary>
        /// Holds every 25th raw value, picked while RawData is copied.
        /// </summary>
        public static List<double> BlackLevel { get; internal set; } = new List<double>();
        /// <summary>
        /// Gain byte the native library reports for the last scan.
        /// </summary>
        public static byte PGA { get; internal set; } = 0;
        /// <summary>
        /// Raw value count from the library; it sizes the buffer passed to GetRawData.
        /// </summary>
        public static int ScanRawDataLen { get; internal set; } = 0;

        /// <summary>
        /// Fixed format number for reference data, like ScanDataVersion.
        /// </summary>
        public static uint ReferenceScanDataVersion
        {
            get { return 1; }
        }
        /// <summary>
        /// Reference serial string, refreshed only on the device path of GetScanResult; GetRefTime
        /// refreshes the reference config, date and gain but not this.
        /// </summary>
        public static string ReferenceScanSerialNumber { get; internal set; }
        public static byte[] ReferenceScanDateTime { get; internal set; } = new byte[6];
        /// <summary>
        /// Same 124-slot in-place buffer as SensorData, used for the reference.
        /// </summary>
        public static double[] ReferenceSensorData { get; internal set; } = new double[124];
        public static ScanConfig.SlewScanConfig ReferenceScanConfigData
        {
            get { return referenceScanConfigData; }
        }
        /// <summary>
        /// Reference config, passed by ref to native getters; unlike scanConfigData, GetScanResult
        /// does not reset it first.
        /// </summary>
        private static ScanConfig.SlewScanConfig referenceScanConfigData = new ScanConfig.SlewScanConfig();
        /// <summary>
        /// Reference intensities; GetScanResult clears them and refills them when its source has
        /// reference data.
        /// </summary>
        public static List<int> ReferenceIntensity { get; internal set; } = new List<int>();
        public static byte ReferencePGA { get; internal set; } = 0;

        /// <summary>
        /// Reference choice of the most recent PerformScan; GetScanResult reads it on the live
        /// path, so a result fetched later still follows the last scan's choice.
        /// </summary>
        private static SCAN_REF_TYPE Current_Scan_Reference_Type = SCAN_REF_TYPE.SCAN_REF_BUILT_IN;

        /// <summary>
        /// Set true when PerformScan is asked for a new reference, before the scan runs and whether
        /// or not it passes, and set to the outcome by CheckLocalReferenceExist.
        /// </summary>
        public static bool IsLocalRefExist { get; internal set; } = false;

        /// <summary>
        /// Reflectance per point, given or derived from absorbance as 10^-A, so A = 2 gives 0.01.
        /// </summary>
        public static List<double> Reflectance { get; internal set; } = new List<double>();
        public static bool GlitchFilterStatus = false;
        #endregion "DATA"

        /// <summary>
        /// Note: Lamp is situated inside Instrument and lamp will be switched on during Scan/Direct Data- //
        /// (Standard) and Lamp is switched OFF during Dark Measurement
        /// Note: SetLampOn on Function to be called before Scanning function with
        /// LAMP_CONTROL_ON_SCAN LAMP_CONTROL_OFF_SCAN or LAMP_CONTROL_AUTO
        /// As this function is not returning any value in case of invalid input
        /// this function is just setting to automatic.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SetLamp", CallingConvention = CallingConvention.Cdecl)]
        private static extern void API_Scan_SetLampOn(LAMP_CONTROL control);
        /// <summary>
        /// The native lamp call returns nothing, so no code is logged or returned; the mode takes
        /// effect for later scans.
        /// </summary>
        public static void SetLamp(LAMP_CONTROL control)
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            // The shared mutex keeps this native call from running at the same time as any other
            // wrapper that takes it.
            SDK.mut.WaitOne();
            API_Scan_SetLampOn(control);
            SDK.mut.ReleaseMutex();
        }

        /// <summary>
        /// // This will set the lamp delay in milliseconds.
        /// The delay serves two purposes, one to allow residual lighting to fade out before starting scan
        ///  and second to protect the lamp from heat damage by scanning too quickly. The delay defaults to
        ///  500 milliseconds. The valid range of the delay is 350 milliseconds
        /// </summary>
        /// <param name="ms"></param>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SetLampDelay", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SetLampDelay(uint ms);
        /// <summary>
        /// Returns the native code unchanged; the millisecond value is passed through without any
        /// range check on this side.
        /// </summary>
        public static int SetLampDelay(uint ms)
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SetLampDelay(ms);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            // Logging treats any value at or above SDK.RETURN_PASS as success; the caller receives
            // the same value either way and must check it itself.
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// // This function returns estimated scan time in seconds
        /// The estimated time in seconds to take a scan, given the scan configurations.
        /// Scan time estimate does not include the time to take the (potential) reference,
        /// the time to compute absorbance - only the time to move the micro-mirror over the scan range.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetEstimatedScanTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern double API_Scan_GetEstimatedScanTime();
        /// <summary>
        /// Returns the native estimate in seconds; the RETURN_PASS comparison used for status codes
        /// decides only whether the value is logged as info or as error.
        /// </summary>
        public static double GetEstimatedScanTime()
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            double Ret = API_Scan_GetEstimatedScanTime();
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This function sets the number of measurements that will be taken 
        /// during the Scan
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SetScanNumRepeats", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SetScanNumRepeats(ushort num);
        /// <summary>
        /// The ushort parameter limits the count to 0 through 65535 before it reaches the library.
        /// </summary>
        public static int SetScanNumRepeats(ushort num)
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SetScanNumRepeats(num);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }
        
        /// <summary>
        /// This function gets the number of measurements that will be taken 
        /// during the Scan.Return Value : Return number of Repeate Counts/Success// 
        /// SDK_RETURN_FAIL failure to Get the response
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanNumRepeats", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_GetScanNumRepeats();
        /// <summary>
        /// On success the return value is the repeat count itself, so callers read both the count
        /// and the status from one integer.
        /// </summary>
        public static int GetScanNumRepeats()
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_GetScanNumRepeats();
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This function sets the PGA Gain "static or fixed or auto gain" will be taken 
        /// during the Scan
        /// Return value: SDK_RETURN_PASS (means Success) or SDK_RETURN_FAIL (means Failed)
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SetFixedPGAGain", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SetFixedPGAGain(bool isFixed, byte gainVal);


        /// <summary>
        /// This function gets the PGA Gain will be taken 
        /// during the Scan
        /// Return value: SDK_RETURN_PASS (means Success) or SDK_RETURN_FAIL (means Failed)
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetPGAGain", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_GetPGAGain();
        /// <summary>
        /// Forwards both arguments; a C# bool in a P/Invoke signature marshals by default as a
        /// four-byte Win32 BOOL.
        /// </summary>
        public static int SetFixedPGAGain(bool isFixed, byte gainVal)
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SetFixedPGAGain(isFixed, gainVal);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }
        /// <summary>
        /// Returns the gain the library reports, or a code below RETURN_PASS on failure, in the
        /// same integer.
        /// </summary>
        public static int GetPGAGain()
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_GetPGAGain();
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This API for Direct Data measurement
        /// This function sets the PGA Gain "static or fixed" only
        /// Return value: SDK_RETURN_PASS (means Success) or SDK_RETURN_FAIL (means Failed)
        /// </summary>
        /// <param name="gainVal"></param>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SetPGAGain", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SetPGAGain(byte gainVal);
        /// <summary>
        /// Sets one gain value with no fixed-or-auto flag, unlike SetFixedPGAGain.
        /// </summary>
        public static int SetPGAGain(byte gainVal)
        {
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SetPGAGain(gainVal);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This function will execute the scan based on the scan configuration
        /// </summary>
        /// <returns>Returns SDK_TIMEOUT on timeout/Error Reason
        /// Returns SDK_RETURN_PASS on completing the requested no of Repeate Counts/Success and
        /// with the response SDK_RETURN_FAIL containing USB_Error and USB_ERROR_STATUS
        /// </returns>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_PerformScan", CallingConvention = CallingConvention.Cdecl)]
        private static extern int PerformScanAPI(SCAN_REF_TYPE ref_sel);
        /// <summary>
        /// Native entry behind GetRefTime, taking the same reference selector as the scan call.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_GetRefTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetRefTimeAPI(SCAN_REF_TYPE ref_sel);
        /// <summary>
        /// This function defines the scan reference type before the scan
        /// </summary>
        /// <param name="ref_sel"></param>
        public static int PerformScan(SCAN_REF_TYPE ref_sel)
        {
            // Order matters here: the reference choice and begin flag are set before the scan,
            // error status is read after it, results are copied only on a pass, and the completion
            // flag is raised last.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            // Stored first so that GetScanResult, called below, knows whether a new reference was
            // just taken.
            Current_Scan_Reference_Type = ref_sel;
            // Raised before the blocking scan starts; SendScanCompleted is raised after it
            // whatever the outcome, so the two flags bracket each call.
            SDK.SendBeginScan = true;
            if (ref_sel == SCAN_REF_TYPE.SCAN_REF_NEW)
                IsLocalRefExist = true;
            SDK.mut.WaitOne();
            // Blocks until the native scan finishes, and the mutex is held for the whole scan.
            int Ret = PerformScanAPI(ref_sel);
            SDK.mut.ReleaseMutex();
            // Error status is read after every scan, failed or not. Results are fetched only on a
            // return of exactly RETURN_PASS, while logging treats any value at or above it as
            // success.
            Device.ReadErrorStatusAndCode();
            // GetScanResult(false) reads from the library with its own native calls after the
            // mutex has already been released.
            if (Ret == SDK.RETURN_PASS)
                Scan.GetScanResult(false);

            SDK.SendScanCompleted = true;

            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// Stores the current reference through the library; SaveReferenceScan is the wrapper that
        /// calls it.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SaveReferenceScan", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SaveReferenceScan();
        /// <summary>
        /// Public extern with no wrapper, so callers reach the library directly, without SDK.mut or
        /// logging.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_IsLocalReferenceExist", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsLocalReferenceExist();
        /// <summary>
        /// Behind CheckLocalReferenceExist, which reduces its result to exactly pass or fail.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_CheckLocalReferenceExist", CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_CheckLocalReferenceExist(ref ScanConfig.SlewScanConfig scanCfg);

        /// <summary>
        /// The library writes an ANSI string into the StringBuilder's buffer, whose capacity the
        /// caller sets (128 in GetScanResult).
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanSerialNumber", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanSerialNumber([MarshalAs(UnmanagedType.LPStr)] StringBuilder pNum);
        /// <summary>
        /// Point count used to size every per-point buffer in GetScanResult.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanDataLength", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetScanDataSize();
        /// <summary>
        /// Returns the gain as a raw byte rather than a status code.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanPGAGain", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetScanPGAGain();
        /// <summary>
        /// Public extern like IsLocalReferenceExist, reached without the mutex or logging.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_IsLocalRefScanAutoPGA", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsLocalRefScanAutoPGA();
        /// <summary>
        /// Fills the passed config in place; GetScanResult passes the scanConfigData field.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanConfig", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanConfigData(ref ScanConfig.SlewScanConfig Config);
        /// <summary>
        /// Arrays marshaled as LPArray are written in place, so the caller owns and sizes each
        /// buffer, here the six-byte ScanDateTime.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanDateTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanDateTime([MarshalAs(UnmanagedType.LPArray)] byte[] pDateTime);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetScanSensorData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanSensorData([MarshalAs(UnmanagedType.LPArray)] double[] pData);
        /// <summary>
        /// GetScanResult passes Device.Calib_Coeffs by ref, so a device-path read also replaces the
        /// Device class's calibration values.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetCalibStruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanCalibCoeffs(ref Device.CalibCoeffs pCalibResult);      // CalibCoeffs
        /// <summary>
        /// Same in-place pattern for Device.DevInfo.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetDeviceInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetScanDeviceInfo(ref Device.DeviceInfo pDeviceInfo);             // DeviceInfo
        /// <summary>
        /// The per-point getters below fill buffers sized from GetScanDataSize; raw data instead
        /// uses the length from GetScanRawDataSize.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetWavelengths", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetWavelengths([MarshalAs(UnmanagedType.LPArray)] double[] pData);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetIntensities", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetIntensities([MarshalAs(UnmanagedType.LPArray)] int[] pData);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetAbsorbance", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetAbsorbances([MarshalAs(UnmanagedType.LPArray)] double[] pData);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetReflectance", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetReflectances([MarshalAs(UnmanagedType.LPArray)] double[] pData);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRawAdcLength", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetScanRawDataSize();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRawData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRawData([MarshalAs(UnmanagedType.LPArray)] double[] adcData);

        /// <summary>
        /// Reference counterparts of the scan getters above, filling the Reference members.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefScanSerialNumber", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRefScanSerialNumber([MarshalAs(UnmanagedType.LPStr)] StringBuilder pNum);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefScanPGAGain", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte GetRefScanPGAGain();
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefScanConfig", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRefScanConfigData(ref ScanConfig.SlewScanConfig Config);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefScanDateTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRefScanDateTime([MarshalAs(UnmanagedType.LPArray)] byte[] pDateTime);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefScanSensorData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRefScanSensorData([MarshalAs(UnmanagedType.LPArray)] double[] pData);
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_GetRefIntensities", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRefIntensities([MarshalAs(UnmanagedType.LPArray)] int[] pData);

        /// <summary>
        /// CharSet.Unicode sends the file name as a UTF-16 string and also marshals each char flag
        /// as a two-byte wide character.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_SaveScanResultToBinFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_SaveScanResultToBinFile(string FileName, char RefAutoPGAFlag, char SampleAutoPGAFlag);
        /// <summary>
        /// Loads a result file into the library; GetScanResult(true) then reads it out like a scan.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_ReadScanResultFromBinFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_ReadScanResultFromBinFile(string FileName);
        /// <summary>
        /// The delimiter char is likewise marshaled as a wide character.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "DLPSDK_API_Scan_ReadScanResultFromCsvFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int API_Scan_ReadScanResultFromCsvFile(string FileName, char delimeter);

        /// <summary>
        /// This function gets all scan details, either from the device library
        /// or from the scan data and scan configuration sections of a report file
        /// </summary>
        public static bool GetScanResult(bool IsSavedData, bool OtherReportType = false, string SimpleFileType_FilePath = "")
        {
            // Both paths fill the same static members: one copies arrays the library already holds
            // from a scan or an imported file, the other parses a report CSV in two passes, scan
            // data first and configuration second.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            // Every series and the scan config are reset first, so an early return leaves empty or
            // partly filled lists rather than the previous result; the reference config and
            // ScanDataLen are not reset here.
            WaveLength.Clear();
            Intensity.Clear();
            ReferenceIntensity.Clear();
            Absorbance.Clear();
            Reflectance.Clear();
            RawData.Clear();
            BlackLevel.Clear();
            scanConfigData = new ScanConfig.SlewScanConfig();

            // The CSV path runs only when both flags are true; IsSavedData alone means an imported
            // file is already loaded into the library and is read like a scan.
            if (IsSavedData && OtherReportType)
            {
                StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
                // Null callbacks turn off CsvHelper's header validation, missing-field and
                // bad-data handling, so odd rows reach the code below instead of raising those
                // errors.
                CsvConfiguration csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HeaderValidated = null,
                    MissingFieldFound = null,
                    BadDataFound = null
                };

                // Scan data
                bool headerFound = false;
                // Data pass: rows are skipped until the section marker or a row whose first field
                // starts with Wavelength, the header picks the columns once, and data rows follow
                // until a wavelength fails to parse.
                bool dataSectionFound = false;
                // -1 marks a column that is not in the chosen dataset; each series below is read
                // or derived according to which of these are set.
                int waveCol = -1, absCol = -1, reflCol = -1, refCol = -1, sampleCol = -1;
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream stream = File.Open(SimpleFileType_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                using (CsvReader csv = new CsvReader(reader, csvConfig))
                {
                    while (csv.Read())
                    {
                        try
                        {
                            string firstField = string.Empty;
                            // Records with no first field are passed over.
                            if (!csv.TryGetField<string>(0, out firstField))
                                continue;
                            // The Wavelength test is IndexOf == 0, a case-insensitive starts-with:
                            // 'wavelength (nm)' opens the section but ' Wavelength' with a leading
                            // space does not, while the marker text must match exactly.
                            if (!dataSectionFound && firstField != "***Scan Data***" && firstField.IndexOf("Wavelength", ignoreCase) != 0)
                                continue;
                            dataSectionFound = true;
                            // On the marker row one more record is read, so the header row is
                            // current when ReadHeader runs.
                            if (firstField == "***Scan Data***")
                                csv.Read();

                            if (!headerFound)
                            {
                                // ReadHeader takes the current record as the header; it runs only
                                // once, guarded by headerFound.
                                csv.ReadHeader();
                                string[] header = csv.HeaderRecord;
                                int datasetCount = 0;
                                int selectedDataset = 0;
                                List<int> datasetStart = new List<int>();
                                List<int> datasetEnd = new List<int>();
                                List<List<string>> datasetColumns = new List<List<string>>();
                                // Groups header cells into datasets: each group starts at a cell
                                // containing Wave and runs to the next empty cell. For
                                // Wavelength,Absorbance,,Wavelength,Reflectance the groups are
                                // columns 0 to 1 and 3 to 4; the inner while leaves col on the
                                // empty cell and the for step moves past it.
                                for (int col = 0; col < header.Length; col++)
                                {
                                    if (header[col].IndexOf("Wave", ignoreCase) >= 0)
                                    {
                                        datasetStart.Add(col);
                                        List<string> columns = new List<string>();
                                        while (col < header.Length && header[col] != "")
                                            columns.Add(header[col++]);
                                        datasetEnd.Add(col);
                                        datasetColumns.Add(columns);
                                        datasetCount++;
                                    }
                                }

                                // Let the user pick one dataset when the file holds several
                                if (datasetCount > 1)
                                {
                                    // With more than one group the user picks one from labels such
                                    // as '1. Wavelength, Absorbance'; if the dialog is not
                                    // confirmed, the first group is kept.
                                    List<string> items = new List<string>();
                                    for (int set = 0; set < datasetColumns.Count; set++)
                                    {
                                        string names = "";
                                        for (int col = 0; col < datasetColumns[set].Count; col++)
                                        {
                                            if (names != "")
                                                names += ", ";
                                            names += datasetColumns[set][col];
                                        }
                                        items.Add(string.Format("{0}. {1}", set + 1, names));
                                    }
                                    ItemSelectionForm selectionForm = new ItemSelectionForm(items, "Multiple datasets found", "Select");
                                    selectionForm.StartPosition = FormStartPosition.CenterParent;
                                    // SelectedIndex is used directly as the zero-based group
                                    // index.
                                    if (selectionForm.ShowDialog() == DialogResult.OK)
                                        selectedDataset = selectionForm.SelectedIndex;
                                    // Forms shown with ShowDialog are not disposed when they
                                    // close, so disposal is done here.
                                    selectionForm.Dispose();
                                }

                                // Checks run in this order and the first match wins: Wave, Abs,
                                // AU, Refl, Ref, Sample. Refl must come before Ref because
                                // 'Reflectance' also contains Ref, which leaves a 'Reference'
                                // header for refCol.
                                if (datasetCount > 0)
                                for (int col = datasetStart[selectedDataset]; col < datasetEnd[selectedDataset]; col++)
                                {
                                    if (header[col].IndexOf("Wave", ignoreCase) >= 0)
                                        waveCol = col;
                                    else if (header[col].IndexOf("Abs", ignoreCase) >= 0)
                                        absCol = col;
                                    else if (header[col].IndexOf("AU", ignoreCase) >= 0)
                                        absCol = col;
                                    else if (header[col].IndexOf("Refl", ignoreCase) >= 0)
                                        reflCol = col;
                                    else if (header[col].IndexOf("Ref", ignoreCase) >= 0)
                                        refCol = col;
                                    else if (header[col].IndexOf("Sample", ignoreCase) >= 0)
                                        sampleCol = col;
                                }
                                // If the chosen group has no recognised column, the method returns
                                // false with the lists still empty.
                                if (waveCol < 0 && absCol < 0 && reflCol < 0 && sampleCol < 0 && refCol < 0)
                                    return false;
                                headerFound = true;
                                // Advances to the first data row so the code below handles it in
                                // this same iteration.
                                csv.Read();
                            }

                            // double.TryParse here uses the current culture, so the file's decimal
                            // separator must match the machine's settings.
                            bool isValid = true;
                            if (waveCol >= 0)
                            {
                                double wavelength;
                                // A wavelength that does not parse, such as a blank row or the
                                // next section's marker, ends the data pass; without a wavelength
                                // column there is no such stop.
                                isValid = double.TryParse(csv.GetField(waveCol), out wavelength);
                                if (!isValid)
                                    break;
                                // A row with any other cell that does not parse is skipped whole.
                                foreach (int column in new int[] { absCol, reflCol, refCol, sampleCol })
                                    if (column >= 0 && !double.TryParse(csv.GetField(column), out _))
                                        isValid = false;
                                // Rows skipped here add nothing to any list, which keeps the
                                // series aligned with WaveLength.
                                if (!isValid)
                                {
                                    Console.WriteLine("Skipping row due to invalid data");
                                    continue;
                                }
                                WaveLength.Add(wavelength);
                            }
                            // Absorbance comes from its own column or, failing that, is derived
                            // from reflectance as -log10(R); R = 0.5 gives about 0.301.
                            if (absCol >= 0)
                            {
                                double absorbance;
                                isValid = double.TryParse(csv.GetField(absCol), out absorbance);
                                Absorbance.Add(absorbance);
                            }
                            else if (reflCol >= 0)
                            {
                                double reflectance;
                                isValid = double.TryParse(csv.GetField(reflCol), out reflectance);
                                Absorbance.Add(-Math.Log10(reflectance));
                            }
                            // Reflectance is taken directly or derived as 10^-A; A = 1 gives 0.1.
                            if (reflCol >= 0)
                            {
                                double reflectance;
                                isValid = double.TryParse(csv.GetField(reflCol), out reflectance);
                                Reflectance.Add(reflectance);
                            }
                            else if (absCol >= 0)
                            {
                                double absorbance;
                                isValid = double.TryParse(csv.GetField(absCol), out absorbance);
                                Reflectance.Add(Math.Pow(10d, -absorbance));
                            }
                            // Signal columns are read as doubles and cast to int, which truncates
                            // toward zero: 2048.7 becomes 2048.
                            if (refCol >= 0)
                            {
                                double reference;
                                isValid = double.TryParse(csv.GetField(refCol), out reference);
                                ReferenceIntensity.Add((int)reference);
                            }
                            if (sampleCol >= 0)
                            {
                                double sample;
                                isValid = double.TryParse(csv.GetField(sampleCol), out sample);
                                Intensity.Add((int)sample);
                            }
                            // Only logs; the row's values have already been added.
                            if (!isValid)
                                Console.WriteLine("Skipping row due to invalid data");
                        }
                        catch (Exception ex)
                        {
                            // An exception on one row is logged and the loop moves on to the next
                            // row.
                            Console.WriteLine("Skipping row due to error: " + ex.Message);
                        }
                    }
                }
                // The point count follows the wavelengths read, so it is 0 when the chosen group
                // had no wavelength column.
                ScanDataLen = WaveLength.Count;
                Console.WriteLine("Parse scan data done");

                // Scan configuration
                bool configFound = false;
                // Config pass: the marker row may hold the marker in several columns, each
                // starting a block of key and value columns that describes one or more sections.
                int configBlockCount = 0;
                List<int> configColumns = new List<int>();
                // Reopened from the start because the config section is located independently of
                // the data section.
                using (FileStream stream = File.Open(SimpleFileType_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                using (CsvReader csv = new CsvReader(reader, csvConfig))
                {
                    while (csv.Read())
                    {
                        try
                        {
                            // A null first field ends the whole method with false, after the scan
                            // data has already been stored.
                            string firstField = csv.GetField(0);
                            if (firstField == null)
                                return false;
                            // Rows before the config marker are skipped; this check is
                            // case-sensitive, unlike the per-column check below.
                            if (!configFound && firstField != "***Scan Config Information***")
                                continue;
                            configFound = true;
                            if (firstField == "***Scan Config Information***")
                            {
                                // Collects every column of the marker row that contains the marker
                                // text, so markers at columns 0 and 6 give two blocks, then reads
                                // on so the first key row is current.
                                for (int col = 0; col < csv.Parser.Count; col++)
                                {
                                    if (csv.GetField(col).IndexOf("***Scan Config Information***", ignoreCase) >= 0)
                                    {
                                        configColumns.Add(col);
                                        configBlockCount++;
                                    }
                                }
                                csv.Read();
                            }

                            // Section cursors restart at 0 on every row, since each row carries
                            // one key; with several blocks each block writes the next section, so
                            // Start Wavelength in blocks 0 and 1 fills section[0] and section[1].
                            int typeIdx = 0, startIdx = 0, endIdx = 0, widthIdx = 0, expIdx = 0, resIdx = 0;
                            for (int block = 0; block < configBlockCount; block++)
                            {
                                // Each block is read across at most five columns from its marker
                                // column; a null field ends that block, and ++col inside the
                                // branches steps over a value so it is not read as a key.
                                for (int col = configColumns[block]; col < configColumns[block] + 5; col++)
                                {
                                    if (csv.GetField(col) == null)
                                        break;
                                    // Config name and overall type are taken only from the first
                                    // block; Column maps to 0, Hadamard to 1 and Slew to 2, and
                                    // any other text leaves the reset type as it is.
                                    if (block == 0)
                                    {
                                        if (csv.GetField(col).IndexOf("Scan Config Name", ignoreCase) >= 0)
                                        {
                                            scanConfigData.head.config_name = csv.GetField(++col);
                                            continue;
                                        }
                                        if (csv.GetField(col).IndexOf("Scan Config Type", ignoreCase) >= 0)
                                        {
                                            if (csv.GetField(++col).IndexOf("Column", ignoreCase) >= 0)
                                                scanConfigData.head.scan_type = 0;
                                            else if (csv.GetField(col).IndexOf("Hadamard", ignoreCase) >= 0)
                                                scanConfigData.head.scan_type = 1;
                                            else if (csv.GetField(col).IndexOf("Slew", ignoreCase) >= 0)
                                                scanConfigData.head.scan_type = 2;
                                            continue;
                                        }
                                    }

                                    // Block 0 allocates the section array and each later block
                                    // grows it by its own count, so blocks of 2 and 1 give three
                                    // sections; a count above 5 leaves the array as it was.
                                    if (csv.GetField(col).IndexOf("Num Section", ignoreCase) >= 0)
                                    {
                                        ushort numSections;
                                        ushort.TryParse(csv.GetField(++col), out numSections);
                                        scanConfigData.head.num_sections = (byte)numSections;
                                        if (scanConfigData.head.num_sections <= 5)
                                        {
                                            if (block == 0)
                                                scanConfigData.section = new ScanConfig.SlewScanSection[numSections];
                                            else
                                                Array.Resize(ref scanConfigData.section, scanConfigData.section.Length + numSections);
                                        }
                                    }
                                    else if (csv.GetField(col).IndexOf("Section Config Type", ignoreCase) >= 0)
                                    {
                                        // A single block lists one value per section in
                                        // consecutive columns; with several blocks each block
                                        // holds one value for its own section.
                                        if (configBlockCount == 1)
                                        {
                                            for (int sec = 0; sec < scanConfigData.section.Length; sec++)
                                            {
                                                if (csv.GetField(++col).IndexOf("Column", ignoreCase) >= 0)
                                                    scanConfigData.section[typeIdx++].section_scan_type = 0;
                                                else if (csv.GetField(col).IndexOf("Hadamard", ignoreCase) >= 0)
                                                    scanConfigData.section[typeIdx++].section_scan_type = 1;
                                            }
                                        }
                                        else if (csv.GetField(++col).IndexOf("Column", ignoreCase) >= 0)
                                            scanConfigData.section[typeIdx++].section_scan_type = 0;
                                        else if (csv.GetField(col).IndexOf("Hadamard", ignoreCase) >= 0)
                                            scanConfigData.section[typeIdx++].section_scan_type = 1;
                                    }
                                    else if (csv.GetField(col).IndexOf("Start Wavelength", ignoreCase) >= 0)
                                    {
                                        // Start wavelengths follow the same single-block or
                                        // per-block rule, and an unparsable value becomes 0.
                                        int count = (configBlockCount == 1) ? scanConfigData.section.Length : 1;
                                        for (int sec = 0; sec < count; sec++)
                                        {
                                            ushort start;
                                            ushort.TryParse(csv.GetField(++col), out start);
                                            scanConfigData.section[startIdx++].wavelength_start_nm = start;
                                        }
                                    }
                                    else if (csv.GetField(col).IndexOf("End Wavelength", ignoreCase) >= 0)
                                    {
                                        int count = (configBlockCount == 1) ? scanConfigData.section.Length : 1;
                                        for (int sec = 0; sec < count; sec++)
                                        {
                                            ushort end;
                                            ushort.TryParse(csv.GetField(++col), out end);
                                            scanConfigData.section[endIdx++].wavelength_end_nm = end;
                                        }
                                    }
                                    else if (csv.GetField(col).IndexOf("Pattern Width", ignoreCase) >= 0)
                                    {
                                        int count = (configBlockCount == 1) ? scanConfigData.section.Length : 1;
                                        for (int sec = 0; sec < count; sec++)
                                        {
                                            double width;
                                            double.TryParse(csv.GetField(++col), out width);
                                            // The width is converted by Helper.CfgWidthNMToPixel
                                            // before being stored as a byte, so the file's number
                                            // is not stored as it is.
                                            scanConfigData.section[widthIdx++].width_px = (byte)Helper.CfgWidthNMToPixel(width, false);
                                        }
                                    }
                                    else if (csv.GetField(col).IndexOf("Exposure", ignoreCase) >= 0)
                                    {
                                        int count = (configBlockCount == 1) ? scanConfigData.section.Length : 1;
                                        for (int sec = 0; sec < count; sec++)
                                        {
                                            double exposure;
                                            double.TryParse(csv.GetField(++col), out exposure);
                                            // Exposure is mapped to an index by
                                            // Helper.CfgExpTimeToIndex, so the stored value is an
                                            // index rather than the file's number.
                                            scanConfigData.section[expIdx++].exposure_time = (byte)Helper.CfgExpTimeToIndex(exposure);
                                        }
                                    }
                                    else if (csv.GetField(col).IndexOf("Digital Resolution", ignoreCase) >= 0)
                                    {
                                        int count = (configBlockCount == 1) ? scanConfigData.section.Length : 1;
                                        for (int sec = 0; sec < count; sec++)
                                        {
                                            ushort patterns;
                                            ushort.TryParse(csv.GetField(++col), out patterns);
                                            // Digital resolution is stored as the section's
                                            // pattern count.
                                            scanConfigData.section[resIdx++].num_patterns = patterns;
                                        }
                                    }
                                    else if (block == 0 && csv.GetField(col).IndexOf("Num Repeats", ignoreCase) >= 0)
                                    {
                                        ushort repeats;
                                        ushort.TryParse(csv.GetField(++col), out repeats);
                                        scanConfigData.head.num_repeats = repeats;
                                    }
                                }
                            }
                            Console.WriteLine("Done");
                        }
                        catch (Exception ex)
                        {
                            // Unlike the data pass, an exception here ends the config pass,
                            // keeping whatever has been filled so far.
                            Console.WriteLine("Skipping row due to error: " + ex.Message);
                            break;
                        }
                    }
                }

                // Recomputed from the array so it equals the total across blocks, since each
                // block's Num Section row overwrote it; no Num Section row leaves 0.
                if (scanConfigData.section != null)
                    scanConfigData.head.num_sections = (byte)scanConfigData.section.Length;
                else
                    scanConfigData.head.num_sections = 0;

                // A two-section config made of a Column section followed by a Hadamard section,
                // where the first ends at 1700 and the second starts at 1600, is rewritten so both
                // sections meet at 1650.
                if (scanConfigData.head.num_sections == 2 && scanConfigData.section[0].section_scan_type == 0 && scanConfigData.section[1].section_scan_type == 1 &&
                    scanConfigData.section[0].wavelength_end_nm == 1700 && scanConfigData.section[1].wavelength_start_nm == 1600)
                {
                    scanConfigData.section[0].wavelength_end_nm = 1650;
                    scanConfigData.section[1].wavelength_start_nm = 1650;
                }
            }
            else
            {
                // Device or imported path: lengths come from the library, and every buffer is
                // sized from them before the getters write into it.
                ScanDataLen = GetScanDataSize();
                ScanRawDataLen = GetScanRawDataSize();
                double[] wavelengths = new double[ScanDataLen];
                int[] intensities = new int[ScanDataLen];
                int[] refIntensities = new int[ScanDataLen];
                double[] absorbances = new double[ScanDataLen];
                double[] reflectances = new double[ScanDataLen];
                double[] rawData = new double[ScanRawDataLen];
                GetWavelengths(wavelengths);
                GetIntensities(intensities);
                GetRefIntensities(refIntensities);
                GetAbsorbances(absorbances);
                GetReflectances(reflectances);
                GetRawData(rawData);

                // Copies point by point; on this path IsSavedData means an imported file, whose
                // content mask decides which series are filled.
                for (int i = 0; i < ScanDataLen; i++)
                {
                    WaveLength.Add(wavelengths[i]);
                    if (IsSavedData)
                    {
                        // Bits of Imported_Data_Content_Idx. With a mask of 5 (Reference and
                        // Absorbance), ReferenceIntensity and Absorbance are filled, Reflectance
                        // is derived as 1/10^A and Intensity stays empty.
                        bool hasReference = (Imported_Data_Content_Idx & ImportedDataType.Reference) > 0;
                        bool hasSample = (Imported_Data_Content_Idx & ImportedDataType.Sample) > 0;
                        bool hasAbsorbance = (Imported_Data_Content_Idx & ImportedDataType.Absorbance) > 0;
                        bool hasReflectance = (Imported_Data_Content_Idx & ImportedDataType.Reflectance) > 0;

                        if (hasSample)
                            Intensity.Add(intensities[i]);
                        if (hasReference)
                            ReferenceIntensity.Add(refIntensities[i]);
                        // The library's absorbance is used when the file had it, or when reference
                        // and sample together let the library compute it; otherwise it is derived
                        // from reflectance.
                        if (hasAbsorbance || (hasReference && hasSample))
                            Absorbance.Add(absorbances[i]);
                        else if (hasReflectance)
                            Absorbance.Add(-Math.Log10(reflectances[i]));
                        if (hasReflectance || (hasReference && hasSample))
                            Reflectance.Add(reflectances[i]);
                        else if (hasAbsorbance)
                            Reflectance.Add(1d / Math.Pow(10d, absorbances[i]));
                    }
                    else
                    {
                        // Live scan: both intensity series are copied, and after a new-reference
                        // scan absorbance and reflectance stay empty.
                        Intensity.Add(intensities[i]);
                        ReferenceIntensity.Add(refIntensities[i]);
                        if (Current_Scan_Reference_Type != SCAN_REF_TYPE.SCAN_REF_NEW)
                        {
                            Absorbance.Add(absorbances[i]);
                            Reflectance.Add(reflectances[i]);
                        }
                    }
                }

                // Every raw value is kept, and each one whose 1-based position is a multiple of 25
                // also goes to BlackLevel: 100 raw values give four entries, from indices 24, 49,
                // 74 and 99.
                for (int i = 0; i < ScanRawDataLen; i++)
                {
                    RawData.Add(rawData[i]);
                    if ((i + 1) % 25 == 0)
                        BlackLevel.Add(rawData[i]);
                }

                // 128-character buffer for the serial string written by the library.
                StringBuilder serialNumber = new StringBuilder(128);
                GetScanSerialNumber(serialNumber);
                ScanSerialNumber = serialNumber.ToString();
                serialNumber.Clear();
                PGA = GetScanPGAGain();
                // Fills the scanConfigData field in place after the reset above.
                GetScanConfigData(ref scanConfigData);
                GetScanDateTime(ScanDateTime);
                GetScanSensorData(SensorData);
                // Overwrites Device's calibration and device info with the values held with this
                // result.
                GetScanCalibCoeffs(ref Device.Calib_Coeffs);
                GetScanDeviceInfo(ref Device.DevInfo);

                // Reference metadata is read on every device-path call, whatever the reference
                // type.
                StringBuilder refSerialNumber = new StringBuilder(128);
                GetRefScanSerialNumber(refSerialNumber);
                ReferenceScanSerialNumber = refSerialNumber.ToString();
                refSerialNumber.Clear();
                ReferencePGA = GetRefScanPGAGain();
                GetRefScanConfigData(ref referenceScanConfigData);
                GetRefScanDateTime(ReferenceScanDateTime);
                GetRefScanSensorData(ReferenceSensorData);
            }
            // The device path has no failure return, so true here says only that the parse path
            // did not stop early.
            return true;
        }

        /// <summary>
        /// This function gets the reference time and reads the reference scan configuration,
        /// date time and PGA gain
        /// </summary>
        public static int GetRefTime(SCAN_REF_TYPE ref_sel)
        {
            // Only the native reference-time call is under the mutex; the three reference getters
            // after it run outside it and whether or not Ret passed.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = GetRefTimeAPI(ref_sel);
            SDK.mut.ReleaseMutex();

            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");
            // Refreshes ReferenceScanConfigData, ReferenceScanDateTime and ReferencePGA, in that
            // order.
            GetRefScanConfigData(ref referenceScanConfigData);
            DBG.WriteLine("Get RefScan DateTime...");
            Scan.logFile.Info("Get RefScan DateTime...");
            GetRefScanDateTime(ReferenceScanDateTime);
            DBG.WriteLine("Get Reference PGA...");
            Scan.logFile.Info("Get Reference PGA...");
            ReferencePGA = GetRefScanPGAGain();

            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This function saves the current reference scan
        /// </summary>
        public static int SaveReferenceScan()
        {
            // Same call-and-log pattern; the return code is passed back unchanged.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SaveReferenceScan();
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// This function compares scan configuration values with reference module's values
        /// Returns SDK_RETURN_PASS if a local reference exists, otherwise SDK_RETURN_FAIL
        /// </summary>
        /// <param name="scanCfg"></param>
        public static int CheckLocalReferenceExist(ScanConfig.SlewScanConfig scanCfg)
        {
            // Collapses the native result to exactly RETURN_PASS or RETURN_FAIL and updates
            // IsLocalRefExist before releasing the mutex, so the flag and the returned code agree.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_CheckLocalReferenceExist(ref scanCfg);
            // Any value at or above RETURN_PASS counts as a match and is replaced by RETURN_PASS
            // itself, so a caller can compare the result with ==.
            if (Ret >= SDK.RETURN_PASS)
            {
                IsLocalRefExist = true;
                Ret = SDK.RETURN_PASS;
            }
            else
            {
                IsLocalRefExist = false;
                Ret = SDK.RETURN_FAIL;
            }

            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// Store The Scan Result in Specified FilePath
        /// RefAutoPGAFlag - Specifier will be written in the file for Scan Reference Scan result(
        /// 'A' if the Reference scan was done with the auto PGA value,
        /// 'M' otherwise)
        /// SampleAutoPGAFlag - Specifier will be written in the file for Scan result(
        /// 'A' if the scan was done with the auto PGA value,
        /// 'M' otherwise)
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="RefAutoPGAFlag"></param>
        /// <param name="SampleAutoPGAFlag"></param>
        public static int SaveScanResultToBinFile(string FileName, char RefAutoPGAFlag, char SampleAutoPGAFlag)
        {
            // Pass-through: the file name and both PGA flags go to the library as wide characters,
            // and the code comes back unchanged.
            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            int Ret = API_Scan_SaveScanResultToBinFile(FileName, RefAutoPGAFlag, SampleAutoPGAFlag);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", Ret);
            if (Ret >= SDK.RETURN_PASS)
                Scan.logFile.InfoFormat("Ret = {0}", Ret);
            else
                Scan.logFile.ErrorFormat("Ret = {0}", Ret);
            return Ret;
        }

        /// <summary>
        /// // To read the raw Scan results from a file
        /// </summary>
        public static int ReadScanResultFromBinFile(string FileName)
        {
            // Starts as pass but is overwritten by the native call on every route.
            int ret = SDK.RETURN_PASS;

            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            // Connected or not, the file is loaded with the same native call under the mutex.
            if (Device.IsConnected())
            {
                SDK.mut.WaitOne();
                ret = API_Scan_ReadScanResultFromBinFile(FileName);
                SDK.mut.ReleaseMutex();
            } else
            {
                SDK.mut.WaitOne();
                ret = API_Scan_ReadScanResultFromBinFile(FileName);
                SDK.mut.ReleaseMutex();
            }
            DBG.WriteLine("Ret = {0}", ret);
            if (ret >= SDK.RETURN_PASS)
            {
                // A loaded binary result is treated as holding all four series, mask 15, so
                // GetScanResult(true) fills every list.
                Scan.Imported_Data_Content_Idx = (int)Scan.ImportedDataType.Reference + (int)Scan.ImportedDataType.Sample +
                    (int)Scan.ImportedDataType.Absorbance + (int)Scan.ImportedDataType.Reflectance;
                Scan.logFile.InfoFormat("Ret = {0}", ret);
            } else
            {
                Scan.logFile.ErrorFormat("Ret = {0}", ret);
            }

            return ret;
        }
        public static int ReadScanResultFromCsvFile(string FileName)
        {
            int ret = SDK.RETURN_PASS;
            // '\0' stands for no delimiter found.
            char delimeter = '\0';

            // File names carrying any of these markers are refused before the file is opened; the
            // tests are case-sensitive, so 'Scan.WC_01.csv' is refused and a name needs both Warm
            // and Up to be caught by that pair.
            if (FileName.Contains("Error") || (FileName.Contains("Warm") && FileName.Contains("Up")) || FileName.Contains(".DA_") ||
                    FileName.Contains(".SA_") || FileName.Contains(".WC_") || FileName.Contains(".WV_") || FileName.Contains(".RC_") || FileName.Contains(".ST_") ||
                    FileName.Contains(".SNR_") || FileName.Contains(".PK-RC_") || FileName.Contains(".PK-NC_") || FileName.Contains(".PK-PV_") ||
                    FileName.Contains(".PACK_") || FileName.Contains(".BLE_") || FileName.Contains("Performance")  || FileName.Contains("combined"))
                {
                return SDK.RETURN_FAIL;
            }

            // Only the first line is read, to detect the delimiter; an empty file makes First
            // throw.
            var firstline = File.ReadLines(FileName).First();
            char[] delimeterList = new char[] { ',', ';', '\t', '|' };
            // Takes the first of comma, semicolon, tab and pipe that splits the first line into
            // more than six fields: 'a;b;c;d;e;f;g' gives one field for comma and seven for
            // semicolon, so ';' is chosen.
            foreach (var d in delimeterList)
            {
                var data = firstline.Split(d);
                if (data.Length > 6)
                {
                    delimeter = d;
                    break;
                }
            }
            // With no delimiter found the method fails without calling the library.
            if (delimeter == '\0') { return SDK.RETURN_FAIL; }

            DBG.WriteLine("API Calling...");
            Scan.logFile.Info("API Calling...");

            SDK.mut.WaitOne();
            ret = API_Scan_ReadScanResultFromCsvFile(FileName, delimeter);
            SDK.mut.ReleaseMutex();
            DBG.WriteLine("Ret = {0}", ret);
            if (ret >= SDK.RETURN_PASS)
            {
                // On success the return value itself becomes the content mask that
                // GetScanResult(true) reads, so 12 means absorbance and reflectance only.
                Scan.Imported_Data_Content_Idx = ret;
                Scan.logFile.InfoFormat("Ret = {0}", ret);
            }
            else
                Scan.logFile.ErrorFormat("Ret = {0}", ret);
            return ret;
        }
        public static double Transfer_NmToColumn(double nm, double[] Coeffs)
        {
            // Inverts nm = C0 + C1*x + C2*x^2 for column x. With C2 = 0 it solves the line, so C =
            // [900, 1, 0] and nm = 1000 give 100, and that result is not range-checked. Otherwise
            // it takes the + root, falls back to the - root when that lies outside 0 to 853, and
            // returns -1 if both do; -6 and -2 flag missing or flat coefficients.
            double X = 0;
            if (Coeffs == null)
                return -6;
            if (Coeffs[2] == 0)
            {
                if (Coeffs[1] != 0)
                    X = (nm - Coeffs[0])/ Coeffs[1];
                else
                    return -2;
            }
            else
            {
                // Quadratic example: C = [900, 1, 0.001] and nm = 1000 give a discriminant of 1 +
                // 0.4 = 1.4 and a + root of about 91.6, inside the range, so it is returned.
                X = (-Coeffs[1] + Math.Sqrt(Coeffs[1] * Coeffs[1] - 4 * Coeffs[2] * (Coeffs[0] - nm))) / (2 * Coeffs[2]);
                if ((X < 0) || (X > 853))
                {
                    X = (-Coeffs[1] - Math.Sqrt(Coeffs[1] * Coeffs[1] - 4 * Coeffs[2] * (Coeffs[0] - nm))) / (2 * Coeffs[2]);
                    if ((X < 0) || (X > 853))
                        X = -1;
                }
            }
            return X;
        }

        /// <summary>
        /// This function is find any peaks in the datasets available
        /// API returns the peak values and index
        /// </summary>
        public static int Find_N_Peaks(double[] Values, int SampleLen, int ExpNumPeaks, out int[] Peak_Indices)
        {
            // Raises the divisor from 1 in steps of 0.01 until Find_Peaks reports at least
            // ExpNumPeaks peaks; a larger divisor lowers the height threshold, so more peaks
            // qualify. Returns -1 if the target is not met below 31, otherwise the count, which
            // can exceed the target, with Peak_Indices from the last call.
            double Peak_Sel_Divisor = 0;
            int Num_Peaks = 0;
            int i;
            Peak_Indices = new int[0];
            for (i = 1; i <= 30; i++)
            {
                // Each integer start is tried once on its own and again as the first step of the
                // fine loop.
                Num_Peaks = Find_Peaks(Values, SampleLen, i, out Peak_Indices);
                for (Peak_Sel_Divisor = i; Peak_Sel_Divisor < i + 1; Peak_Sel_Divisor += 0.01)
                {
                    // Negative error codes from Find_Peaks are below any positive target, so the
                    // search continues past them.
                    Num_Peaks = Find_Peaks(Values, SampleLen, Peak_Sel_Divisor, out Peak_Indices);
                    if (Num_Peaks >= ExpNumPeaks)
                        break;
                }
                if (Num_Peaks >= ExpNumPeaks)
                    break;
            }

            // i passes 30 only when no divisor reached the target.
            if (i > 30)
                return -1;
            else
                return Num_Peaks;
        }

        private static int Find_Peaks(double[] Values, int Num_Values, double Peak_Sel_Divisor, out int[] Peak_Inds)
        {
            // Windowed peak search over the signal's turning points: a maximum counts only if it
            // stands more than (max - min) / Peak_Sel_Divisor above the lowest point since the
            // previous peak and then falls by that much. Returns the peak count with sample
            // indices, or -1 for fewer than three turning points, -2 for a negative divisor or no
            // values, -6 for null input.
            int i = 0;
            List<int> TmpPeak_Inds = new List<int>();
            // Callers get an empty array on every early return.
            Peak_Inds = TmpPeak_Inds.ToArray();

            if ((Values == null) || (Peak_Inds == null))
                return -6;

            if ((Peak_Sel_Divisor < 0) || (Num_Values < 1))
                return -2;

            // Num_Values must not exceed Values.Length; diffY holds the Num_Values - 1 forward
            // differences.
            double[] diffY = new double[Num_Values - 1];
            double[] valY = new double[Num_Values];
            int[] tPeakIndex = new int[Num_Values];

            if ((diffY == null) || (valY == null) || (tPeakIndex == null))
                return -3;

            for (i = 0; i < Num_Values - 1; i++)
                diffY[i] = Values[i + 1] - Values[i];

            int k = 0;
            int tNumPeak = 0;

            bool flag;
            int tMaxIndex;
            double tMax, tMin, tPeak;

            int maxIndex = 0;
            double last_max, win_min;

            // Find all the extrema
            i = 1;  // Start at 2nd Sample
            // A turning point is any i whose difference changes sign from the one before. For [0,
            // 5, 1, 6, 2] the differences are 5, -4, 5, -4, giving turning points 1, 2 and 3.
            // Math.Sign(0) is 0, so a flat step also counts: [1, 1, 2] yields point 1.
            k = 0;
            for (i = 1; i < Num_Values - 1; i++)
            {
                if (Math.Sign(diffY[i]) != Math.Sign(diffY[i - 1]))
                    tPeakIndex[k++] = i;
            }
            // Turning point count; fewer than three cannot form the maximum, minimum, maximum
            // pattern the search below walks.
            tNumPeak = k;

            // Special handling if there are fewer than 3 peaks
            if (tNumPeak <= 2)
                return -1;

            // Find min and max
            tMin = Values[0];
            // Min and max include Values[0] as well as every turning point; their range divided by
            // the divisor becomes tPeak, the required rise and fall, so a range of 10 with divisor
            // 4 gives 2.5.
            tMax = Values[0];

            for (i = 0; i < tNumPeak; i++)
            {
                valY[i] = Values[tPeakIndex[i]];
                if (valY[i] < tMin)
                    tMin = valY[i];
                if (valY[i] > tMax)
                    tMax = valY[i];
            }

            // Apply Peak_Sel_Divisor
            if (Peak_Sel_Divisor != 0)
                tPeak = ((tMax - tMin)) / Peak_Sel_Divisor;
            else        // Avoid divid-by-zero crash
                tPeak = (tMax - tMin);

            // Select first extremum to evaluate;
            tMaxIndex = 0;
            // Picks the first turning point to treat as a maximum from the first three: if they
            // fall steadily, the second takes the first's value and the search starts at 1; if the
            // first is at least the second and the third is higher, it starts at 0; steadily
            // rising starts at 2; rising then falling starts at 1.
            if (valY[0] >= valY[1])
            {
                if (valY[1] >= valY[2])
                {
                    // Use-case 2: Flat region before search point
                    valY[1] = valY[0];
                    tMaxIndex = 1;
                }
            }
            else if (valY[1] < valY[2])
                tMaxIndex = 2;
            else
                tMaxIndex = 1;

            // Following code provides robust peak detection using
            // windowed peak searching algorithm
            flag = false;
            // Indx and Val can hold one entry per turning point, the most peaks the loop can
            // record.
            int Samples = tNumPeak;
            int tIndex = 0;
            int[] Indx = new int[Samples];
            double[] Val = new double[Samples];

            if (Indx == null || Val == null)
                return -3;
            flag = false;
            // last_max and win_min start at the overall minimum, so the first maximum only has to
            // clear tMin + tPeak.
            last_max = tMin;
            win_min = tMin;
            k = 0;
            for (k = tMaxIndex; k < tNumPeak - 1; k++)
            {

                if (flag)
                {
                    // After a peak is recorded the running maximum restarts from tMin, so the next
                    // peak is measured afresh.
                    last_max = tMin;
                    flag = false;
                }

                // Find relative maximum;
                // Where relative max is greater than min OR
                // relative max is greater than window minimum;
                // and is greater than peak height;
                if ((valY[k] > last_max) && (valY[k] > (win_min + tPeak)))
                {
                    // A turning point becomes the current maximum if it beats the running maximum
                    // and stands more than tPeak above the window minimum.
                    maxIndex = k;
                    last_max = valY[k];
                }

                // Together with the for step, k advances by two per pass, so each pass takes
                // valY[k] as a maximum candidate and the next turning point as the minimum after
                // it.
                k++;
                if (k == tNumPeak - 1)
                    break;       // end of the list

                // Is it over?;
                // Is the relative maximum significantly higher than
                // the next minimum?;
                if ((flag == false) && (last_max > (valY[k] + tPeak)))
                {
                    // yes, entering window;
                    flag = true;
                    // The maximum is recorded once the next minimum is more than tPeak below it,
                    // and that minimum becomes the new window floor.
                    win_min = valY[k];
                    Indx[tIndex] = maxIndex;
                    Val[tIndex] = last_max;
                    tIndex++;
                }
                else if (valY[k] < win_min)
                {
                    // Otherwise the floor follows any lower minimum, so the next rise is measured
                    // from the deepest point.
                    win_min = valY[k];
                }
            }

            // Save last peak
            if ((valY[tNumPeak - 1] > last_max) && (valY[tNumPeak - 1] > (win_min + tPeak)))
            {
                // The last turning point becomes a final peak if it clears both tests; otherwise a
                // pending maximum not yet closed by a window is kept if it rose above tMin.
                Indx[tIndex] = tNumPeak - 1;
                Val[tIndex] = valY[tNumPeak - 1];
                tIndex++;
            }
            else if (flag == false)
            {
                if (last_max > tMin)
                {
                    Indx[tIndex] = maxIndex;
                    Val[tIndex] = last_max;
                    tIndex++;
                }
            }

            // Found all the peaks, now report their location using the old indexes
            for (i = 0; i < tIndex; i++)
            {
                // Indx holds positions in the turning-point list, mapped here to sample indices.
                // For [0, 5, 1, 6, 2], divisor 1 gives tPeak 6 and no peaks; divisor 2 gives tPeak
                // 3, records 5 when the following 1 is more than 3 below it, then the final 6, so
                // the peaks are samples 1 and 3.
                int index = tPeakIndex[Indx[i]];
                TmpPeak_Inds.Add(index);
            }

            Peak_Inds = TmpPeak_Inds.ToArray();
            return tIndex;
        }
        public static int Find_Peak_Interp(double x1, double x2, double x3, double y1, double y2, double y3, out double xe, out double ye, out double d2)
        {
            // Fits a parabola through three points: d2 is its second derivative and d1 its slope
            // at x2, so the vertex is at x2 - d1/d2. For (0,0), (1,2), (2,1) this gives d2 = -3
            // and d1 = 0.5, so xe is about 1.167 and ye about 2.042. Returns -2 for repeated x
            // values, zero curvature or a vertex outside x1 to x3, which assumes x1 < x3.
            double d1 = 0;
            xe = 0;
            ye = 0;
            d2 = 0;
            if (((x3 - x2) == 0) || ((x1 - x2) == 0) || (x3 - x1 == 0))
                return -2;

            d2 = 2 * ((y3 - y2) / (x3 - x2) - (y1 - y2) / (x1 - x2)) / (x3 - x1);
            d1 = (y3 - y2) / (x3 - x2) - 0.5 * d2 * (x3 - x2);
            if (d2 != 0)
            {
                xe = x2 - d1 / d2;
                // y2 + d1*(xe - x2)/2 equals the parabola's value at xe, because the curvature
                // term cancels half of the slope term there.
                ye = y2 + 0.5 * d1 * (xe - x2);
            }
            else
                return -2;

            if (xe > x3 || xe < x1)
                return -2;

            return SDK.RETURN_PASS;
        }

        public static int Generate_W2W_Coeffs(int Num_Peaks, double[] Px_Measured, double[] Py_Measured, out double[] W2W_Coeffs)
        {
            // Least-squares line Py = intercept + slope * Px over the first Num_Peaks pairs,
            // computed on centred values. For Px = [1, 2, 3] and Py = [2, 4, 6] the means are 2
            // and 4, sum_xy = 4 and sum_xx = 2, so the slope is 2 and the intercept 0.
            double sum_x = 0, sum_y = 0, sum_xy = 0, sum_xx = 0, intercept = 0, slope = 0;
            double[] A = new double[Num_Peaks];
            double[] B = new double[Num_Peaks];
            W2W_Coeffs = new double[2];

            // Both arrays must hold at least Num_Peaks values; a count of zero or less fails
            // before any division.
            if ((Num_Peaks <= 0) || (Px_Measured == null) || (Py_Measured == null) || (A == null) || (B == null) || (W2W_Coeffs == null))
                return SDK.RETURN_FAIL;
            for (int i = 0; i < Num_Peaks; i++)
            {
                sum_x += Px_Measured[i];
                sum_y += Py_Measured[i];
            }
            //Centering the points
            sum_x = sum_x / Num_Peaks;
            // sum_x and sum_y are reused as the means from here on.
            sum_y = sum_y / Num_Peaks;

            for (int i = 0; i < Num_Peaks; i++)
            {
                A[i] = Px_Measured[i] - sum_x;
                B[i] = Py_Measured[i] - sum_y;
                sum_xy += A[i] * B[i];
                sum_xx += A[i] * A[i];
            }
            slope = sum_xy / sum_xx;
            intercept = sum_y - slope * sum_x;
            // Coefficients are stored constant first: [intercept, slope].
            W2W_Coeffs[0] = intercept;
            W2W_Coeffs[1] = slope;
            return SDK.RETURN_PASS;
        }
        public static int FineTune_P2W_Coeffs(double[] Old_P2W_Coeffs, double[] W2W_Coeffs, out double[] New_P2W_Coeffs)
        {
            // Composes the old polynomial with the linear W2W correction, new(x) = W0 + W1*old(x),
            // so each old coefficient is scaled by the slope and the intercept is added to the
            // constant term. Old [900, 1, 0.001] with W2W [2, 1.01] gives [911, 1.01, 0.00101].
            New_P2W_Coeffs = new double[3];
            if (New_P2W_Coeffs == null)
                return SDK.RETURN_FAIL;

            // Old_P2W_Coeffs needs three entries and W2W_Coeffs two, in the order
            // Generate_W2W_Coeffs produces them.
            New_P2W_Coeffs[2] = Old_P2W_Coeffs[2] * W2W_Coeffs[1];
            New_P2W_Coeffs[1] = Old_P2W_Coeffs[1] * W2W_Coeffs[1];
            New_P2W_Coeffs[0] = Old_P2W_Coeffs[0] * W2W_Coeffs[1] + W2W_Coeffs[0];

            return SDK.RETURN_PASS;
        }

        /// <summary>
        /// Reads a scan report (*.csv) into a ScanReportInfo.
        /// Returns null when the file holds no usable data or a required value is missing.
        /// </summary>
        public static ScanReportInfo ReadTestReportData(string filePath, bool skipNanInfinity)
        {
            // Handles two layouts: the default report has marked sections (scan config, reference
            // config, general, calibration, scan data and, for names containing 6.ST_, original
            // ADC data) read by column position, while a file whose first cell contains Method is
            // scanned for labels anywhere in each row. A missing required value returns null, and
            // any exception shows a message box and returns null.
            try
            {
                // Sizes are fixed up front, with five sections, four lamp readings, twelve
                // activation key values and three coefficients each, so a file claiming more
                // sections throws and ends in the catch.
                ScanReportInfo report = new ScanReportInfo()
                {
                    ScanConfig = new ScanConfigInfo() { Sections = new SlewSection[5], LampADC = new int[4] },
                    RefScanConfig = new ScanConfigInfo() { Sections = new SlewSection[5], LampADC = new int[4] },
                    GeneralData = new GeneralInfo() { ActivationKey = new int[12] },
                    Coeffs = new CalibCoeffs() { PixelToWavelength = new double[3], ShiftVector = new double[3] },
                    ScanData = new ScanDataInfo(),
                    AssistData = new AssistDataInfo()
                    {
                        LampRampUpADCTimeStamp = new List<uint>(),
                        LampRampUpADC = new List<List<ushort>>(),
                        LampRepeatedScanADCTimeStamp = new List<uint>(),
                        LampRepeatedScanADC = new List<List<ushort>>(),
                        FacRCRawData = new List<double>()
                    }
                };
                for (int sec = 0; sec < 5; sec++)
                {
                    report.ScanConfig.Sections[sec] = new SlewSection();
                    report.RefScanConfig.Sections[sec] = new SlewSection();
                }
                report.FileName = Path.GetFileName(filePath);

                // Each line is split on all four delimiters at once, so a field containing any of
                // them, even a quoted one, becomes several cells.
                List<List<string>> rows = new List<List<string>>();
                foreach (string line in File.ReadLines(filePath))
                    rows.Add(line.Split(new char[] { ',', ';', '\t', '|' }).ToList());

                int wavelengthCol = -1, reflectanceCol = -1, absorbanceCol = -1, sampleCol = -1, referenceCol = -1;
                // These hold the last parsed value of each series, which the derived absorbance or
                // reflectance at the end of a row uses.
                double wavelength = 0, absorbance = 0, reflectance = 0, sample = 0, reference = 0;

                // An empty file fails on rows[0] and ends in the catch.
                if (!rows[0][0].Contains("Method"))
                {
                    // Section columns: -1 means not found yet, 0 or more means active, -2 means
                    // finished for the rest of the file.
                    int configCol = -1, refConfigCol = -1, generalCol = -1, calibCol = -1, dataCol = -1, adcCol = -1;
                    foreach (List<string> row in rows)
                    {
                        // Locate the report sections
                        if (configCol == -1 || refConfigCol == -1 || generalCol == -1 || calibCol == -1 || dataCol == -1 ||
                            (report.FileName.Contains("6.ST_") && adcCol == -1))
                        {
                            // The marker search runs on every row until each section is found, so
                            // sections may start on any row and in any column.
                            for (int col = 0; col < row.Count; col++)
                            {
                                if (configCol == -1 && row[col] == "***Scan Config Information***")
                                    configCol = col;
                                if (refConfigCol == -1 && row[col] == "***Reference Scan Information***")
                                    refConfigCol = col;
                                if (generalCol == -1 && row[col] == "***General Information***")
                                    generalCol = col;
                                if (calibCol == -1 && row[col] == "***Calibration Coefficients***")
                                    calibCol = col;
                                if (dataCol == -1 && row[col] == "***Scan Data***")
                                    dataCol = col;
                                if (adcCol == -1 && row[col] == "*** Original ADC Data ***")
                                    adcCol = col;
                            }
                        }

                        // Scan configuration
                        if (configCol >= 0 && row[0] == string.Empty)
                            configCol = -2;
                        // A row with an empty first cell closes the section; otherwise the key
                        // sits in the marker's column and its value in the next one.
                        if (configCol >= 0 && row.Count > configCol + 1)
                        {
                            string key = row[configCol];
                            // A required key with an empty or unparsable value makes the whole
                            // report null.
                            if (key.Contains("Scan Config Name"))
                            {
                                if (!string.IsNullOrEmpty(row[configCol + 1]))
                                    report.ScanConfig.ConfigName = row[configCol + 1];
                                else
                                    return null;
                            }
                            else if (key.Contains("Scan Config Type"))
                            {
                                if (!string.IsNullOrEmpty(row[configCol + 1]))
                                    report.ScanConfig.ConfigType = row[configCol + 1];
                                else
                                    return null;
                                // Num Section is looked for later in the same row as Scan Config
                                // Type, so the section count is known before the per-section rows.
                                for (int col = configCol; col < row.Count; col++)
                                {
                                    if (row[col].Contains("Num Section"))
                                    {
                                        int numSection;
                                        if (int.TryParse(row[col + 1], out numSection))
                                        {
                                            report.ScanConfig.NumSection = numSection;
                                            break;
                                        }
                                        return null;
                                    }
                                }
                            }
                            else if (key.Contains("Section Config Type"))
                            {
                                // Per-section values sit in consecutive cells after the key, one
                                // per section up to NumSection, so these rows must come after the
                                // row giving the count.
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    if (!string.IsNullOrEmpty(row[configCol + 1 + sec]))
                                        report.ScanConfig.Sections[sec].ConfigType = row[configCol + 1 + sec];
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Start Wavelength"))
                            {
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[configCol + 1 + sec], out value))
                                        report.ScanConfig.Sections[sec].WavelengthStart = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("End Wavelength"))
                            {
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[configCol + 1 + sec], out value))
                                        report.ScanConfig.Sections[sec].WavelengthEnd = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Pattern Width"))
                            {
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[configCol + 1 + sec], out value))
                                        report.ScanConfig.Sections[sec].PtnWidth = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Exposure"))
                            {
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[configCol + 1 + sec], out value))
                                        report.ScanConfig.Sections[sec].ExpTime = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Digital Resolution"))
                            {
                                for (int sec = 0; sec < report.ScanConfig.NumSection; sec++)
                                {
                                    int value;
                                    if (int.TryParse(row[configCol + 1 + sec], out value))
                                        report.ScanConfig.Sections[sec].DigResolution = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Num Repeats"))
                            {
                                int repeats;
                                if (int.TryParse(row[configCol + 1], out repeats))
                                    report.ScanConfig.Repeats = repeats;
                                else
                                    return null;
                            }
                            else if (key.Contains("PGA Gain"))
                            {
                                int pga;
                                if (int.TryParse(row[configCol + 1], out pga))
                                    report.ScanConfig.PGA = pga;
                                else
                                    return null;
                                // An optional third cell marks auto gain when it contains Auto.
                                if (row.Count > configCol + 2 && !string.IsNullOrEmpty(row[configCol + 2]))
                                    report.ScanConfig.IsAutoPGA = row[configCol + 2].Contains("Auto");
                            }
                            else if (key.Contains("System Temp"))
                            {
                                double temp;
                                if (double.TryParse(row[configCol + 1], out temp))
                                    report.ScanConfig.SysTemp = temp;
                                else
                                    return null;
                            }
                            else if (key.Contains("Humidity"))
                            {
                                double humidity;
                                if (double.TryParse(row[configCol + 1], out humidity))
                                    report.ScanConfig.Humidity = humidity;
                                else
                                    return null;
                            }
                            else if (key.Contains("Lamp ADC") || key.Contains("Lamp PT") || key.Contains("Lamp Intensity") || key.Contains("Lamp Indicator"))
                            {
                                // Lamp readings are optional; each of the four that is missing or
                                // unparsable is stored as -1.
                                for (int idx = 0; idx < 4; idx++)
                                {
                                    int adc;
                                    if (row.Count > configCol + 1 + idx && !string.IsNullOrEmpty(row[configCol + 1 + idx]) &&
                                        int.TryParse(row[configCol + 1 + idx], out adc))
                                        report.ScanConfig.LampADC[idx] = adc;
                                    else
                                        report.ScanConfig.LampADC[idx] = -1;
                                }
                            }
                            else if (key.Contains("Data Date"))
                            {
                                if (!string.IsNullOrEmpty(row[configCol + 1]))
                                    report.ScanConfig.DateTime = row[configCol + 1];
                                else
                                    return null;
                            }
                            else if (key.Contains("Total Measurement Time"))
                            {
                                // Total Measurement Time goes into GeneralData and falls back to 0
                                // rather than failing.
                                double time;
                                if (double.TryParse(row[configCol + 1], out time))
                                    report.GeneralData.MeasureTime = time;
                                else
                                    report.GeneralData.MeasureTime = 0;
                            }
                        }

                        // Reference scan configuration
                        if (refConfigCol >= 0 && row[0] == string.Empty)
                            refConfigCol = -2;
                        // The reference section mirrors the scan config keys above, filling
                        // RefScanConfig, without the measurement time.
                        if (refConfigCol >= 0 && row.Count > refConfigCol + 1)
                        {
                            string key = row[refConfigCol];
                            if (key.Contains("Scan Config Name"))
                            {
                                if (!string.IsNullOrEmpty(row[refConfigCol + 1]))
                                    report.RefScanConfig.ConfigName = row[refConfigCol + 1];
                                else
                                    return null;
                            }
                            else if (key.Contains("Scan Config Type"))
                            {
                                if (!string.IsNullOrEmpty(row[refConfigCol + 1]))
                                    report.RefScanConfig.ConfigType = row[refConfigCol + 1];
                                else
                                    return null;
                                for (int col = refConfigCol; col < row.Count; col++)
                                {
                                    if (row[col].Contains("Num Section"))
                                    {
                                        int numSection;
                                        if (int.TryParse(row[col + 1], out numSection))
                                        {
                                            report.RefScanConfig.NumSection = numSection;
                                            break;
                                        }
                                        return null;
                                    }
                                }
                            }
                            else if (key.Contains("Section Config Type"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    if (!string.IsNullOrEmpty(row[refConfigCol + 1 + sec]))
                                        report.RefScanConfig.Sections[sec].ConfigType = row[refConfigCol + 1 + sec];
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Start Wavelength"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[refConfigCol + 1 + sec], out value))
                                        report.RefScanConfig.Sections[sec].WavelengthStart = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("End Wavelength"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[refConfigCol + 1 + sec], out value))
                                        report.RefScanConfig.Sections[sec].WavelengthEnd = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Pattern Width"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[refConfigCol + 1 + sec], out value))
                                        report.RefScanConfig.Sections[sec].PtnWidth = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Exposure"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    double value;
                                    if (double.TryParse(row[refConfigCol + 1 + sec], out value))
                                        report.RefScanConfig.Sections[sec].ExpTime = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Digital Resolution"))
                            {
                                for (int sec = 0; sec < report.RefScanConfig.NumSection; sec++)
                                {
                                    int value;
                                    if (int.TryParse(row[refConfigCol + 1 + sec], out value))
                                        report.RefScanConfig.Sections[sec].DigResolution = value;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Num Repeats"))
                            {
                                int repeats;
                                if (int.TryParse(row[refConfigCol + 1], out repeats))
                                    report.RefScanConfig.Repeats = repeats;
                                else
                                    return null;
                            }
                            else if (key.Contains("PGA Gain"))
                            {
                                int pga;
                                if (int.TryParse(row[refConfigCol + 1], out pga))
                                    report.RefScanConfig.PGA = pga;
                                else
                                    return null;
                                if (row.Count > refConfigCol + 2 && !string.IsNullOrEmpty(row[refConfigCol + 2]))
                                    report.RefScanConfig.IsAutoPGA = row[refConfigCol + 2].Contains("Auto");
                            }
                            else if (key.Contains("System Temp"))
                            {
                                double temp;
                                if (double.TryParse(row[refConfigCol + 1], out temp))
                                    report.RefScanConfig.SysTemp = temp;
                                else
                                    return null;
                            }
                            else if (key.Contains("Humidity"))
                            {
                                double humidity;
                                if (double.TryParse(row[refConfigCol + 1], out humidity))
                                    report.RefScanConfig.Humidity = humidity;
                                else
                                    return null;
                            }
                            else if (key.Contains("Lamp ADC") || key.Contains("Lamp PT") || key.Contains("Lamp Intensity") || key.Contains("Lamp Indicator"))
                            {
                                for (int idx = 0; idx < 4; idx++)
                                {
                                    int adc;
                                    if (row.Count > refConfigCol + 1 + idx && !string.IsNullOrEmpty(row[refConfigCol + 1 + idx]) &&
                                        int.TryParse(row[refConfigCol + 1 + idx], out adc))
                                        report.RefScanConfig.LampADC[idx] = adc;
                                    else
                                        report.RefScanConfig.LampADC[idx] = -1;
                                }
                            }
                            else if (key.Contains("Data Date"))
                            {
                                if (!string.IsNullOrEmpty(row[refConfigCol + 1]))
                                    report.RefScanConfig.DateTime = row[refConfigCol + 1];
                                else
                                    return null;
                            }
                        }

                        // General information
                        if (generalCol >= 0 && row[0] == string.Empty)
                            generalCol = -2;
                        // General section: each key's value is in the next cell.
                        if (generalCol >= 0 && row.Count > generalCol + 1)
                        {
                            string key = row[generalCol];
                            string value = row[generalCol + 1];
                            if (key.Contains("Model Name"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.ModelName = value;
                                else
                                    return null;
                            }
                            else if (key.Contains("Serial Number"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.SerialNumber = value;
                                else
                                    return null;
                                // A third cell, when present, is the manufacturing serial with
                                // parentheses removed, so '(X12)' becomes 'X12'; if present but
                                // empty, the report is null.
                                if (row.Count > generalCol + 2)
                                {
                                    if (!string.IsNullOrEmpty(row[generalCol + 2]))
                                        report.GeneralData.MFGSerialNumber = row[generalCol + 2].Replace("(", "").Replace(")", "");
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("GUI Version"))
                            {
                                // This version string is optional and defaults to empty, as are
                                // the two handled the same way below.
                                report.GeneralData.GuiVersion = !string.IsNullOrEmpty(value) ? value : string.Empty;
                            }
                            else if (key.Contains("TIVA Version"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.TivaVersion = value;
                                else
                                    return null;
                            }
                            else if (key.Contains("DLPC Version"))
                            {
                                report.GeneralData.DlpcVersion = !string.IsNullOrEmpty(value) ? value : string.Empty;
                            }
                            else if (key.Contains("DLPSPECLIB Version"))
                            {
                                report.GeneralData.SpecLibVersion = !string.IsNullOrEmpty(value) ? value : string.Empty;
                            }
                            else if (key.Contains("UUID"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.UUID = value;
                                else
                                    return null;
                            }
                            else if (key.Contains("Main Board Version"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.MBVersion = value;
                                else
                                    return null;
                            }
                            else if (key.Contains("Detector Board Version"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                    report.GeneralData.DBVersion = value;
                                else
                                    return null;
                            }
                        }

                        // Calibration coefficients and device status
                        if (calibCol >= 0 && row[0] == string.Empty)
                            calibCol = -2;
                        // Calibration rows are read only when at least four cells follow from the
                        // marker column, enough for three coefficients.
                        if (calibCol >= 0 && row.Count > calibCol + 3)
                        {
                            string key = row[calibCol];
                            if (key.Contains("Pixel to Wavelength Coefficients") || key.Contains("Pixel To Wavelength Coefficients"))
                            {
                                for (int idx = 0; idx < 3; idx++)
                                {
                                    double coeff;
                                    if (double.TryParse(row[calibCol + 1 + idx], out coeff))
                                        report.Coeffs.PixelToWavelength[idx] = coeff;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Shift Vector Coefficients"))
                            {
                                for (int idx = 0; idx < 3; idx++)
                                {
                                    double coeff;
                                    if (double.TryParse(row[calibCol + 1 + idx], out coeff))
                                        report.Coeffs.ShiftVector[idx] = coeff;
                                    else
                                        return null;
                                }
                            }
                            else if (key.Contains("Versions"))
                            {
                                int version;
                                // Version numbers default to 0 when unparsable.
                                report.Coeffs.CalVersion = int.TryParse(row[calibCol + 1], out version) ? version : 0;
                                report.Coeffs.RefVersion = int.TryParse(row[calibCol + 2], out version) ? version : 0;
                                report.Coeffs.CfgVersion = int.TryParse(row[calibCol + 3], out version) ? version : 0;
                            }
                            else if (key.Contains("Total Time"))
                            {
                                // Lamp usage is kept as raw text.
                                report.GeneralData.LampUsage = row[calibCol + 1];
                            }
                            else if (key.Contains("Device Status"))
                            {
                                // Device status row: status in the next cell, activation status
                                // two cells further, and an optional key in the fifth cell as
                                // twelve colon-separated hex values, so '0A:FF:...' gives 10 and
                                // 255; fewer than twelve parts throws into the catch.
                                report.GeneralData.DeviceStatus = row[calibCol + 1];
                                report.GeneralData.ActivationStatus = row[calibCol + 3];
                                if (row.Count > calibCol + 5 && !string.IsNullOrEmpty(row[calibCol + 5]))
                                {
                                    string[] keyParts = row[calibCol + 5].Split(':');
                                    for (int idx = 0; idx < 12; idx++)
                                        report.GeneralData.ActivationKey[idx] = Convert.ToInt32(keyParts[idx], 16);
                                }
                            }
                            else if (key.Contains("Error status") || key.Contains("Error Status"))
                            {
                                // Error status and code sit one and three cells after the key.
                                report.GeneralData.ErrorStatus = row[calibCol + 1];
                                report.GeneralData.ErrorCode = row[calibCol + 3];
                            }
                        }

                        // Scan data
                        if (dataCol >= 0 && row[0] == string.Empty)
                        {
                            // The data section closes on an empty first cell only after its header
                            // has been found, so blank rows between marker and header are
                            // tolerated.
                            if (wavelengthCol >= 0 || absorbanceCol >= 0 || reflectanceCol >= 0 || sampleCol >= 0 || referenceCol >= 0)
                                dataCol = -2;
                        }
                        if (dataCol >= 0)
                        {
                            // Rows starting with Expected Wavelength are skipped.
                            if (row[0] == "Expected Wavelength")
                                continue;
                            if (wavelengthCol == -1 && absorbanceCol == -1 && reflectanceCol == -1 && sampleCol == -1 && referenceCol == -1)
                            {
                                // The first row with any recognised label fixes all column
                                // positions and is then skipped; for each label the first matching
                                // cell wins.
                                for (int col = 0; col < row.Count; col++)
                                {
                                    if (row[col].Contains("Wavelength") && wavelengthCol == -1)
                                        wavelengthCol = col;
                                    if (row[col].Contains("Absorbance") && absorbanceCol == -1)
                                        absorbanceCol = col;
                                    if (row[col].Contains("Reflectance") && reflectanceCol == -1)
                                        reflectanceCol = col;
                                    if (row[col].Contains("Sample Signal") && sampleCol == -1)
                                        sampleCol = col;
                                    if (row[col].Contains("Reference Signal") && referenceCol == -1)
                                        referenceCol = col;
                                }
                                if (wavelengthCol >= 0 || absorbanceCol >= 0 || reflectanceCol >= 0 || sampleCol >= 0 || referenceCol >= 0)
                                    continue;
                            }

                            if (wavelengthCol >= 0)
                            {
                                // A NaN or infinite wavelength, whether written as text or parsed,
                                // always nulls the report whatever skipNanInfinity says; a
                                // wavelength that just fails to parse adds nothing.
                                if (row.Count > wavelengthCol)
                                {
                                    string text = row[wavelengthCol].ToUpper();
                                    if (text == "NAN" || text.Contains("INF"))
                                        return null;
                                    if (double.TryParse(row[wavelengthCol], out wavelength))
                                    {
                                        if (!double.IsNaN(wavelength) && !double.IsInfinity(wavelength))
                                            report.ScanData.Wavelength.Add(wavelength);
                                        else
                                            return null;
                                    }
                                }
                                else
                                    return null;
                            }
                            if (absorbanceCol >= 0)
                            {
                                if (row.Count > absorbanceCol)
                                {
                                    string text = row[absorbanceCol].ToUpper();
                                    // For the other series, NaN or infinity text nulls the report
                                    // when skipNanInfinity is set; otherwise it is stored as NaN
                                    // or positive infinity, and any text containing INF, signed or
                                    // not, gives positive infinity.
                                    if (text == "NAN" || text.Contains("INF"))
                                    {
                                        if (skipNanInfinity)
                                            return null;
                                        if (text == "NAN")
                                            absorbance = double.NaN;
                                        else if (text.Contains("INF"))
                                            absorbance = double.PositiveInfinity;
                                        report.ScanData.Absorbance.Add(absorbance);
                                    }
                                    else if (double.TryParse(row[absorbanceCol], out absorbance))
                                    {
                                        if ((double.IsNaN(absorbance) || double.IsInfinity(absorbance)) && skipNanInfinity)
                                            return null;
                                        report.ScanData.Absorbance.Add(absorbance);
                                    }
                                    else
                                        return null;
                                }
                                else
                                    return null;
                            }
                            if (reflectanceCol >= 0)
                            {
                                if (row.Count > reflectanceCol)
                                {
                                    string text = row[reflectanceCol].ToUpper();
                                    if (text == "NAN" || text.Contains("INF"))
                                    {
                                        if (skipNanInfinity)
                                            return null;
                                        if (text == "NAN")
                                            reflectance = double.NaN;
                                        else if (text.Contains("INF"))
                                            reflectance = double.PositiveInfinity;
                                        report.ScanData.Reflectance.Add(reflectance);
                                    }
                                    else if (double.TryParse(row[reflectanceCol], out reflectance))
                                    {
                                        if ((double.IsNaN(reflectance) || double.IsInfinity(reflectance)) && skipNanInfinity)
                                            return null;
                                        report.ScanData.Reflectance.Add(reflectance);
                                    }
                                    else
                                        return null;
                                }
                                else
                                    return null;
                            }
                            if (sampleCol >= 0)
                            {
                                if (row.Count > sampleCol)
                                {
                                    string text = row[sampleCol].ToUpper();
                                    if (text == "NAN" || text.Contains("INF"))
                                    {
                                        if (skipNanInfinity)
                                            return null;
                                        if (text == "NAN")
                                            sample = double.NaN;
                                        else if (text.Contains("INF"))
                                            sample = double.PositiveInfinity;
                                        report.ScanData.Intensity.Add(sample);
                                    }
                                    else if (double.TryParse(row[sampleCol], out sample))
                                    {
                                        if ((double.IsNaN(sample) || double.IsInfinity(sample)) && skipNanInfinity)
                                            return null;
                                        report.ScanData.Intensity.Add(sample);
                                    }
                                    else
                                        return null;
                                }
                                else
                                    return null;
                            }
                            if (referenceCol >= 0)
                            {
                                if (row.Count > referenceCol)
                                {
                                    string text = row[referenceCol].ToUpper();
                                    if (text == "NAN" || text.Contains("INF"))
                                    {
                                        if (skipNanInfinity)
                                            return null;
                                        if (text == "NAN")
                                            reference = double.NaN;
                                        else if (text.Contains("INF"))
                                            reference = double.PositiveInfinity;
                                        report.ScanData.Reference.Add(reference);
                                    }
                                    else if (double.TryParse(row[referenceCol], out reference))
                                    {
                                        if ((double.IsNaN(reference) || double.IsInfinity(reference)) && skipNanInfinity)
                                            return null;
                                        report.ScanData.Reference.Add(reference);
                                    }
                                    else
                                        return null;
                                }
                                else
                                    return null;
                            }
                            // A missing series is derived from this row's other one: reflectance
                            // 0.5 gives absorbance about 0.301, and absorbance 2 gives reflectance
                            // 0.01.
                            if (absorbanceCol < 0 && reflectanceCol >= 0)
                                report.ScanData.Absorbance.Add(-Math.Log10(reflectance));
                            if (reflectanceCol < 0 && absorbanceCol >= 0)
                                report.ScanData.Reflectance.Add(1d / Math.Pow(10d, absorbance));
                        }

                        // Original ADC data
                        if (adcCol >= 0 && (row[0] == string.Empty || row[0] == "***Factory Spec***"))
                            adcCol = -2;
                        // The ADC section ends on an empty first cell or the Factory Spec marker;
                        // each row's value sits in the cell after the marker column and must be a
                        // finite number.
                        if (adcCol >= 0 && row.Count > adcCol + 1 && !string.IsNullOrEmpty(row[adcCol + 1]))
                        {
                            string text = row[adcCol + 1].ToUpper();
                            if (text == "NAN" || text.Contains("INF"))
                                return null;
                            double adcValue;
                            if (double.TryParse(row[adcCol + 1], out adcValue))
                            {
                                if (double.IsNaN(adcValue) || double.IsInfinity(adcValue))
                                    return null;
                                report.AssistData.FacRCRawData.Add(adcValue);
                            }
                            else
                                return null;
                        }
                    }
                }
                else
                {
                    // Second layout: every cell of every row is matched against labels, with the
                    // value in the next cell; unlike the first layout, unparsable config numbers
                    // are ignored rather than fatal.
                    for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
                    {
                        List<string> row = rows[rowIdx];
                        // Captured before the cell loop, so the header is searched for only until
                        // one row has supplied it, and that row is then skipped.
                        bool columnsUnknown = wavelengthCol == -1 && absorbanceCol == -1 && reflectanceCol == -1 && sampleCol == -1 && referenceCol == -1;
                        for (int col = 0; col < row.Count; col++)
                        {
                            string cell = row[col];
                            if (cell.Contains("Model Name"))
                                report.GeneralData.ModelName = row[col + 1];
                            else if (cell.Contains("Serial Number"))
                                report.GeneralData.SerialNumber = row[col + 1];
                            else if (cell.Contains("GUI Version"))
                                report.GeneralData.GuiVersion = row[col + 1];
                            else if (cell.Contains("TIVA Version"))
                                report.GeneralData.TivaVersion = row[col + 1];
                            else if (cell.Contains("DLPC Version"))
                                report.GeneralData.DlpcVersion = row[col + 1];
                            else if (cell.Contains("UUID"))
                                report.GeneralData.UUID = row[col + 1];
                            else if (cell.Contains("Main Board Version"))
                                report.GeneralData.MBVersion = row[col + 1];
                            else if (cell.Contains("Pixel to Wavelength Coefficients") || cell.Contains("Pixel To Wavelength Coefficients"))
                            {
                                for (int idx = 0; idx < 3; idx++)
                                {
                                    double coeff;
                                    if (double.TryParse(row[col + 1 + idx], out coeff))
                                        report.Coeffs.PixelToWavelength[idx] = coeff;
                                    else
                                        return null;
                                }
                            }
                            else if (cell.Contains("Shift Vector Coefficients"))
                            {
                                for (int idx = 0; idx < 3; idx++)
                                {
                                    double coeff;
                                    if (double.TryParse(row[col + 1 + idx], out coeff))
                                        report.Coeffs.ShiftVector[idx] = coeff;
                                    else
                                        return null;
                                }
                            }
                            else if (cell.Contains("Scan Config Name"))
                                report.ScanConfig.ConfigName = row[col + 1];
                            else if (cell.Contains("Scan Config Type"))
                            {
                                // This layout always records one Column section in a Slew config,
                                // whatever the type cell says.
                                report.ScanConfig.ConfigType = "Slew";
                                report.ScanConfig.NumSection = 1;
                                report.ScanConfig.Sections[0].ConfigType = "Column";
                            }
                            else if (cell.Contains("Start wavelength") || cell.Contains("Start Wavelength"))
                            {
                                double value;
                                if (double.TryParse(row[col + 1], out value))
                                    report.ScanConfig.Sections[0].WavelengthStart = value;
                            }
                            else if (cell.Contains("End wavelength") || cell.Contains("End Wavelength"))
                            {
                                double value;
                                if (double.TryParse(row[col + 1], out value))
                                    report.ScanConfig.Sections[0].WavelengthEnd = value;
                            }
                            else if (cell.Contains("Pattern Pixel Width"))
                            {
                                double value;
                                if (double.TryParse(row[col + 1], out value))
                                    report.ScanConfig.Sections[0].PtnWidth = value;
                            }
                            else if (cell.Contains("Number of Measurement points"))
                            {
                                int value;
                                if (int.TryParse(row[col + 1], out value))
                                    report.ScanConfig.Sections[0].DigResolution = value;
                            }
                            else if (cell.Contains("Num Repeats"))
                            {
                                int value;
                                if (int.TryParse(row[col + 1], out value))
                                    report.ScanConfig.Repeats = value;
                            }
                            else if (cell.Contains("PGA Gain"))
                            {
                                int value;
                                if (int.TryParse(row[col + 1], out value))
                                    report.ScanConfig.PGA = value;
                            }
                            else if (columnsUnknown)
                            {
                                if (cell.Contains("Wavelength") && wavelengthCol == -1)
                                    wavelengthCol = col;
                                if (cell.Contains("Absorbance") && absorbanceCol == -1)
                                    absorbanceCol = col;
                                if (cell.Contains("Reflectance") && reflectanceCol == -1)
                                    reflectanceCol = col;
                                if (cell.Contains("Sample Signal") && sampleCol == -1)
                                    sampleCol = col;
                                if (cell.Contains("Reference Signal") && referenceCol == -1)
                                    referenceCol = col;
                            }
                        }
                        if (columnsUnknown && (wavelengthCol >= 0 || absorbanceCol >= 0 || reflectanceCol >= 0 || sampleCol >= 0 || referenceCol >= 0))
                            continue;

                        // Data rows here follow the same NaN, infinity and derivation rules as in
                        // the first layout.
                        if (wavelengthCol >= 0)
                        {
                            if (row.Count > wavelengthCol)
                            {
                                string text = row[wavelengthCol].ToUpper();
                                if (text == "NAN" || text.Contains("INF"))
                                    return null;
                                if (double.TryParse(row[wavelengthCol], out wavelength))
                                {
                                    if (!double.IsNaN(wavelength) && !double.IsInfinity(wavelength))
                                        report.ScanData.Wavelength.Add(wavelength);
                                    else
                                        return null;
                                }
                            }
                            else
                                return null;
                        }
                        if (absorbanceCol >= 0)
                        {
                            if (row.Count > absorbanceCol)
                            {
                                string text = row[absorbanceCol].ToUpper();
                                if (text == "NAN" || text.Contains("INF"))
                                {
                                    if (skipNanInfinity)
                                        return null;
                                    if (text == "NAN")
                                        absorbance = double.NaN;
                                    else if (text.Contains("INF"))
                                        absorbance = double.PositiveInfinity;
                                    report.ScanData.Absorbance.Add(absorbance);
                                }
                                else if (double.TryParse(row[absorbanceCol], out absorbance))
                                {
                                    if ((double.IsNaN(absorbance) || double.IsInfinity(absorbance)) && skipNanInfinity)
                                        return null;
                                    report.ScanData.Absorbance.Add(absorbance);
                                }
                                else
                                    return null;
                            }
                            else
                                return null;
                        }
                        if (reflectanceCol >= 0)
                        {
                            if (row.Count > reflectanceCol)
                            {
                                string text = row[reflectanceCol].ToUpper();
                                if (text == "NAN" || text.Contains("INF"))
                                {
                                    if (skipNanInfinity)
                                        return null;
                                    if (text == "NAN")
                                        reflectance = double.NaN;
                                    else if (text.Contains("INF"))
                                        reflectance = double.PositiveInfinity;
                                    report.ScanData.Reflectance.Add(reflectance);
                                }
                                else if (double.TryParse(row[reflectanceCol], out reflectance))
                                {
                                    if ((double.IsNaN(reflectance) || double.IsInfinity(reflectance)) && skipNanInfinity)
                                        return null;
                                    report.ScanData.Reflectance.Add(reflectance);
                                }
                                else
                                    return null;
                            }
                            else
                                return null;
                        }
                        if (sampleCol >= 0)
                        {
                            if (row.Count > sampleCol)
                            {
                                string text = row[sampleCol].ToUpper();
                                if (text == "NAN" || text.Contains("INF"))
                                {
                                    if (skipNanInfinity)
                                        return null;
                                    if (text == "NAN")
                                        sample = double.NaN;
                                    else if (text.Contains("INF"))
                                        sample = double.PositiveInfinity;
                                    report.ScanData.Intensity.Add(sample);
                                }
                                else if (double.TryParse(row[sampleCol], out sample))
                                {
                                    if ((double.IsNaN(sample) || double.IsInfinity(sample)) && skipNanInfinity)
                                        return null;
                                    report.ScanData.Intensity.Add(sample);
                                }
                                else
                                    return null;
                            }
                            else
                                return null;
                        }
                        if (referenceCol >= 0)
                        {
                            if (row.Count > referenceCol)
                            {
                                string text = row[referenceCol].ToUpper();
                                if (text == "NAN" || text.Contains("INF"))
                                {
                                    if (skipNanInfinity)
                                        return null;
                                    if (text == "NAN")
                                        reference = double.NaN;
                                    else if (text.Contains("INF"))
                                        reference = double.PositiveInfinity;
                                    report.ScanData.Reference.Add(reference);
                                }
                                else if (double.TryParse(row[referenceCol], out reference))
                                {
                                    if ((double.IsNaN(reference) || double.IsInfinity(reference)) && skipNanInfinity)
                                        return null;
                                    report.ScanData.Reference.Add(reference);
                                }
                                else
                                    return null;
                            }
                            else
                                return null;
                        }
                        if (absorbanceCol < 0 && reflectanceCol >= 0)
                            report.ScanData.Absorbance.Add(-Math.Log10(reflectance));
                        if (reflectanceCol < 0 && absorbanceCol >= 0)
                            report.ScanData.Reflectance.Add(1d / Math.Pow(10d, absorbance));
                    }
                }

                // A report with no values in any series is treated as unusable.
                if (report.ScanData.Wavelength.Count == 0 && report.ScanData.Absorbance.Count == 0 && report.ScanData.Reflectance.Count == 0 &&
                    report.ScanData.Intensity.Count == 0 && report.ScanData.Reference.Count == 0)
                    return null;
                return report;
            }
            catch (Exception ex)
            {
                // Any exception, including index errors from short rows, shows a modal message box
                // naming the file and returns null.
                MessageBox.Show(string.Format("File: {0}\n\nError: {1}", Path.GetFileName(filePath), ex.Message), "Read *.csv File Exception",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return null;
            }
        }

        #region "ScanReportInfo"
        /// <summary>
        /// Plain holder for one parsed report; ReadTestReportData creates every nested object, so
        /// none of them is null in a report it returns.
        /// </summary>
        public class ScanReportInfo
        {
            public string FileName { get; set; }
            public ScanConfigInfo ScanConfig { get; set; }
            public ScanConfigInfo RefScanConfig { get; set; }
            public GeneralInfo GeneralData { get; set; }
            public CalibCoeffs Coeffs { get; set; }
            public ScanDataInfo ScanData { get; set; }
            public AssistDataInfo AssistData { get; set; }
        }
        /// <summary>
        /// Config as read from a report, with values kept in the file's units.
        /// </summary>
        public class ScanConfigInfo
        {
            public string ConfigName { get; set; }
            public string ConfigType { get; set; }
            /// <summary>
            /// Number of entries in Sections that the report describes; ReadTestReportData builds
            /// the array five long regardless.
            /// </summary>
            public int NumSection { get; set; }
            public SlewSection[] Sections { get; set; }
            public int Repeats { get; set; }
            public int PGA { get; set; }
            public bool IsAutoPGA { get; set; }
            public double SysTemp { get; set; }
            public double Humidity { get; set; }
            /// <summary>
            /// Four lamp readings, with -1 where the report had none.
            /// </summary>
            public int[] LampADC { get; set; }
            /// <summary>
            /// Kept as the report's text, not parsed.
            /// </summary>
            public string DateTime { get; set; }
        }
        public class SlewSection
        {
            public string ConfigType { get; set; }
            public double WavelengthStart { get; set; }
            public double WavelengthEnd { get; set; }
            /// <summary>
            /// Width and exposure stay as the file's numbers, unlike GetScanResult, which converts
            /// them with Helper before storing.
            /// </summary>
            public double PtnWidth { get; set; }
            public double ExpTime { get; set; }
            public int DigResolution { get; set; }
        }
        /// <summary>
        /// General device data from a report; optional version strings are empty rather than null
        /// when their cell is blank.
        /// </summary>
        public class GeneralInfo
        {
            public string ModelName { get; set; }
            public string SerialNumber { get; set; }
            public string MFGSerialNumber { get; set; }
            public string GuiVersion { get; set; }
            public string TivaVersion { get; set; }
            public string DlpcVersion { get; set; }
            public string SpecLibVersion { get; set; }
            public string UUID { get; set; }
            public string MBVersion { get; set; }
            public string DBVersion { get; set; }
            public double MeasureTime { get; set; }
            public string LampUsage { get; set; }
            public string DeviceStatus { get; set; }
            public string ErrorStatus { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorDetails { get; set; }
            public string ActivationStatus { get; set; }
            /// <summary>
            /// Twelve values parsed from hex text.
            /// </summary>
            public int[] ActivationKey { get; set; }
        }
        /// <summary>
        /// Report-side coefficients, separate from the Device.CalibCoeffs that the native calls
        /// fill.
        /// </summary>
        public class CalibCoeffs
        {
            public double[] PixelToWavelength { get; set; }
            public double[] ShiftVector { get; set; }
            public int CalVersion { get; set; }
            public int RefVersion { get; set; }
            public int CfgVersion { get; set; }
        }
        public class ScanDataInfo
        {
            public List<double> Wavelength { get; set; }
            public List<double> Intensity { get; set; }
            public List<double> Reference { get; set; }
            public List<double> Absorbance { get; set; }
            public List<double> Reflectance { get; set; }
            /// <summary>
            /// Starts with five empty lists so parsing can append without null checks.
            /// </summary>
            public ScanDataInfo()
            {
                Wavelength = new List<double>();
                Intensity = new List<double>();
                Reference = new List<double>();
                Absorbance = new List<double>();
                Reflectance = new List<double>();
            }
            /// <summary>
            /// Copies each list, so the new object can be changed without affecting the source; the
            /// elements are doubles, so nothing is shared between the two.
            /// </summary>
            public ScanDataInfo(ScanDataInfo data)
            {
                Wavelength = new List<double>(data.Wavelength);
                Intensity = new List<double>(data.Intensity);
                Reference = new List<double>(data.Reference);
                Absorbance = new List<double>(data.Absorbance);
                Reflectance = new List<double>(data.Reflectance);
            }
        }
        /// <summary>
        /// ReadTestReportData initialises every list here but fills only FacRCRawData.
        /// </summary>
        public class AssistDataInfo
        {
            public List<uint> LampRampUpADCTimeStamp { get; set; }
            public List<List<ushort>> LampRampUpADC { get; set; }
            public List<uint> LampRepeatedScanADCTimeStamp { get; set; }
            public List<List<ushort>> LampRepeatedScanADC { get; set; }
            public List<double> FacRCRawData { get; set; }
        }
        #endregion
        /// <summary>
        /// Clears only the four value series; WaveLength, RawData, BlackLevel, ScanDataLen and the
        /// configs keep their contents, so WaveLength can be longer than the cleared lists
        /// afterwards.
        /// </summary>
        public static void ClearData()
        {
            Intensity.Clear();
            Absorbance.Clear();
            Reflectance.Clear();
            ReferenceIntensity.Clear();
        }

        /// <summary>
        /// Bit flags combined by addition or OR into Imported_Data_Content_Idx; each occupies its
        /// own bit.
        /// </summary>
        public class ImportedDataType
        {
            public const uint Reference = 0x1;
            public const uint Sample = 0x2;
            public const uint Absorbance = 0x4;
            public const uint Reflectance = 0x8;
        }
        /// <summary>
        /// Defaults to 15, all four series, which ReadScanResultFromBinFile also sets; the CSV
        /// import replaces it with the library's return value.
        /// </summary>
        public static int Imported_Data_Content_Idx = (int)ImportedDataType.Reference + (int)ImportedDataType.Sample +
                    (int)ImportedDataType.Absorbance + (int)ImportedDataType.Reflectance;      //"1" : Ref, "2" (Sample),"4"(Absorbance), "8"(Reflectance);
        public static int Overlap_Data_Content_Idx = 0;
    }
}

/*
 * Wraps the native isccpp scan-configuration calls and builds per-model default and reference
 * configurations. Each wrapper holds SDK.mut around its native call, writes the result to the
 * debug output and the log (info at or above SDK.RETURN_PASS, error below), and returns a result
 * code. Two pieces of static state are kept: TargetConfig, which GetConfigList fills from the
 * device and SetConfigList sends back, and CurrentConfig, which SetScanConfig records and
 * GetCurrentConfig returns. GetDefaultConfig and GetFactoryReferenceConfig build structs from
 * Device.DevInfo and the model identifier and make no isccpp calls of their own.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

using log4net;
using System.Reflection;

namespace BriraTia
{
  public class ScanConfig
  {
    private static readonly ILog logFile = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// DllImport resolves this name to the platform's library file, for example isccpp.dll on
    /// Windows.
    /// </summary>
    private const string DLL_FILE_NAME = "isccpp";
    /// <summary>
    /// The fixed number of section slots in every SlewScanConfig; native code always receives this
    /// many, whatever head.num_sections says.
    /// </summary>
    private const int SLEW_SCAN_MAX_SECTIONS = 5;

    /// <summary>
    /// Pack = 1 removes padding, so the field order and types fix the byte layout shared with the
    /// native library. The head packs to 1 + 2 + 8 + 40 + 2 + 1 = 54 bytes. The two strings are
    /// fixed ANSI buffers of 8 and 40 bytes, holding at most 7 and 39 characters plus a terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SlewScanConfigHead
    {
      public byte scan_type;
      public ushort scanConfigIndex;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
      public string ScanConfig_serial_number;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
      public string config_name;
      public ushort num_repeats;
      public byte num_sections;
    }

    /// <summary>
    /// Packed the same way, so one section is 1 + 1 + 4 * 2 = 10 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SlewScanSection
    {
      public byte section_scan_type; // 0: Column, 1: Hadamard
      public byte width_px;
      public ushort wavelength_start_nm;
      public ushort wavelength_end_nm;
      public ushort num_patterns;
      public ushort exposure_time;
    }

    /// <summary>
    /// The section array is marshaled inline as five consecutive records after the head, making 54
    /// + 50 = 104 bytes in all. The builders below allocate it with exactly SLEW_SCAN_MAX_SECTIONS
    /// entries, the length this fixed-size marshaling expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SlewScanConfig
    {
      public SlewScanConfigHead head;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = SLEW_SCAN_MAX_SECTIONS)]
      public SlewScanSection[] section;
    }

    /// <summary>
    /// Mirrors the device's target list. It is replaced only by a successful GetConfigList and read
    /// by SetConfigList, so edits made here reach the device only once SetConfigList runs.
    /// </summary>
    public static List<SlewScanConfig> TargetConfig = new List<SlewScanConfig>();
    /// <summary>
    /// Holds the last config passed to SetScanConfig, recorded even when the native call fails.
    /// Until then it is a default struct whose section array is null.
    /// </summary>
    private static SlewScanConfig CurrentConfig;

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetTargetConfigListNum",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetTargetConfigListNum();

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetTargetConfigList",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetTargetConfigList([Out][MarshalAs(UnmanagedType.LPArray)] SlewScanConfig[] scanCfgList);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_SetTargetConfigList",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_SetTargetConfigList([In][MarshalAs(UnmanagedType.LPArray)] SlewScanConfig[] scanCfgList,int len);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_SetActiveScanIndex",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_SetActiveScanIndex(int index);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetActiveScanIndex",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetActiveScanIndex();

    /// <summary>
    /// The C# overloads share one name but bind to different exports; the variants that take coeffs
    /// call the WithCoeffs entry points.
    /// </summary>
    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetMaxResolutions",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetMaxResolutions(ref SlewScanConfig scanCfg, int section);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetMaxResolutionsWithCoeffs",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetMaxResolutions(ref SlewScanConfig scanCfg, int section, ref Device.CalibCoeffs coeffs);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetHadamardUsedPatterns",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetHadamardUsedPatterns(ref SlewScanConfig scanCfg, int section);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_GetHadamardUsedPatternsWithCoeffs",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_GetHadamardUsedPatterns(ref SlewScanConfig scanCfg, int section, ref Device.CalibCoeffs coeffs);

    [DllImport(DLL_FILE_NAME,
      EntryPoint = "DLPSDK_API_ScanConfig_SetScanConfig",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int API_ScanConfig_SetScanConfig(ref SlewScanConfig scanCfg);

    /// <summary>
    /// Returns the native count unchanged; GetConfigList treats zero or a negative value as
    /// failure.
    /// </summary>
    public static int GetTargetCfgListNum()
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      // WaitOne and ReleaseMutex bracket each native call, so calls made through these wrappers
      // never overlap.
      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetTargetConfigListNum();
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// Reads the device's target list in two steps: first the count, then an array of that size for
    /// the native side to fill. A count of zero or below returns SDK.RETURN_FAIL without the second
    /// call and leaves TargetConfig as it was.
    /// </summary>
    public static int GetConfigList()
    {
      int num = GetTargetCfgListNum();

      if (num <= 0) { return SDK.RETURN_FAIL; }

      // The [Out] marshaling copies the filled records back into these num elements after the
      // call, so the array must be allocated at full length first.
      SlewScanConfig[] cfgList = new SlewScanConfig[num];

      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetTargetConfigList(cfgList);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      // Success here is tested as exactly SDK.RETURN_PASS. Only then is TargetConfig replaced; any
      // other result leaves it untouched and is passed back.
      if (ret == SDK.RETURN_PASS)
      {
        TargetConfig.Clear();
        for (int i = 0; i < num; i++)
        {
          TargetConfig.Add(cfgList[i]);
        }
        return SDK.RETURN_PASS;
      }
      else { return ret; }
    }

    /// <summary>
    /// Sends every TargetConfig entry in list order, together with the count; an empty list sends
    /// length 0. TargetConfig itself is left unchanged.
    /// </summary>
    public static int SetConfigList()
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      int num = TargetConfig.Count;
      SlewScanConfig[] list = new SlewScanConfig[num];
      for(int i = 0; i < num; i++) { list[i] = TargetConfig[i]; }

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_SetTargetConfigList(list, num);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    public static int SetTargetActiveScanIndex(int index)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_SetActiveScanIndex(index);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    public static int GetTargetActiveScanIndex()
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetActiveScanIndex();
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// scanCfg arrives by value, so the ref given to native code points at this method's own copy;
    /// only the integer result reaches the caller.
    /// </summary>
    public static int GetMaxResolutions(SlewScanConfig scanCfg, int section)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetMaxResolutions(ref scanCfg, section);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// Works like the overload above, but adds coeffs and calls the WithCoeffs entry point.
    /// </summary>
    public static int GetMaxResolutions(SlewScanConfig scanCfg, int section, Device.CalibCoeffs coeffs)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetMaxResolutions(ref scanCfg, section, ref coeffs);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// Follows the same by-value pattern as GetMaxResolutions.
    /// </summary>
    public static int GetHadamardUsedPatterns(SlewScanConfig scanCfg, int section)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetHadamardUsedPatterns(ref scanCfg, section);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    public static int GetHadamardUsedPatterns(SlewScanConfig scanCfg, int section, Device.CalibCoeffs coeffs)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_GetHadamardUsedPatterns(ref scanCfg, section, ref coeffs);
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// scanCfg is stored as CurrentConfig first, so it changes even if the device rejects it. The
    /// mutex stays held across both the native call and the Scan.IsLocalReferenceExist check, so no
    /// other wrapper call runs between them. Any result at or above SDK.RETURN_PASS becomes exactly
    /// RETURN_PASS and anything lower becomes RETURN_FAIL, so the native code itself is not passed
    /// on.
    /// </summary>
    public static int SetScanConfig(SlewScanConfig scanCfg)
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");
      CurrentConfig = scanCfg;

      SDK.mut.WaitOne();
      int ret = API_ScanConfig_SetScanConfig(ref scanCfg);
      if (ret >= SDK.RETURN_PASS)
      {
        DBG.WriteLine("API Calling...");
        logFile.Info("API Calling...");

        // Scan.IsLocalRefExist is refreshed only after the device accepts the config; on failure
        // it keeps its previous value.
        if(Scan.IsLocalReferenceExist() == SDK.RETURN_PASS)
        {
          Scan.IsLocalRefExist = true;
        }
        else
        {
          Scan.IsLocalRefExist = false;
        }
        ret = SDK.RETURN_PASS;
      }
      else
      {
        ret = SDK.RETURN_FAIL;
      }
      SDK.mut.ReleaseMutex();

      DBG.WriteLine("Ret = {0}", ret);
      if (ret >= SDK.RETURN_PASS) { logFile.InfoFormat("Ret = {0}", ret); }
      else { logFile.ErrorFormat("Ret = {0}", ret); }

      return ret;
    }

    /// <summary>
    /// Returns the cached value without querying the device.
    /// </summary>
    public static SlewScanConfig GetCurrentConfig()
    {
      DBG.WriteLine("API Calling...");
      logFile.Info("API Calling...");
      return CurrentConfig;
    }

    /// <summary>
    /// Builds the default list for the connected model. Model names NIR-M-16P and NIR-M-16 are
    /// checked before the identifier, and each yields a single config: Hadamard for the first,
    /// Column for the second. R11, R13 and T13/F13 get a Column config followed by a Hadamard one,
    /// and any other identifier gets the Column 1 / Hadamard 1 pair. Each config has one section
    /// spanning the device's full wavelength range; the other four slots stay zeroed, matching
    /// num_sections = 1.
    /// </summary>
    public static List<SlewScanConfig> GetDefaultConfig()
    {
      // Fetched before any branch, even when a model-name branch decides the result.
      string modelIdentifier = Device.Get_Model_Identifier(false);
      List<SlewScanConfig> list = new List<SlewScanConfig>();

      SlewScanConfig defaultCfg0 = new SlewScanConfig();
      defaultCfg0.section = new SlewScanSection[SLEW_SCAN_MAX_SECTIONS];
      SlewScanConfig defaultCfg1 = new SlewScanConfig();
      defaultCfg1.section = new SlewScanSection[SLEW_SCAN_MAX_SECTIONS];
      // Both configs carry the device's serial number; the index stays 0.
      defaultCfg0.head.ScanConfig_serial_number = Device.DevInfo.SerialNumber;
      defaultCfg1.head.ScanConfig_serial_number = Device.DevInfo.SerialNumber;
      defaultCfg1.head.scanConfigIndex = 0;

      // Only defaultCfg1 is filled and added here, so the list holds one entry, at position 0.
      if (Device.DevInfo.ModelName == "NIR-M-16P")
      {
        defaultCfg1.head.config_name = "SlewOne";
        defaultCfg1.head.scan_type = 2;
        defaultCfg1.head.num_sections = 1;
        defaultCfg1.head.num_repeats = 6;
        defaultCfg1.section[0].section_scan_type = 1;
        defaultCfg1.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg1.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg1.section[0].width_px = 10;
        defaultCfg1.section[0].num_patterns = 160;
        defaultCfg1.section[0].exposure_time = 1;
        list.Add(defaultCfg1);
      }
      else if (Device.DevInfo.ModelName == "NIR-M-16")
      {
        defaultCfg0.head.config_name = "SlewOne";
        defaultCfg0.head.scan_type = 2;
        defaultCfg0.head.num_sections = 1;
        defaultCfg0.head.num_repeats = 6;
        defaultCfg0.section[0].section_scan_type = 0;
        defaultCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg0.section[0].width_px = 6;
        defaultCfg0.section[0].num_patterns = 228;
        defaultCfg0.section[0].exposure_time = 0;
        list.Add(defaultCfg0);
      }
      else if (modelIdentifier == "R11")
      {
        // For R11, both configs use 12 repeats, 9 px width and 160 patterns; they differ only in
        // name and section_scan_type.
        defaultCfg0.head.config_name = "Column 2";
        defaultCfg0.head.scan_type = 2;
        defaultCfg0.head.num_sections = 1;
        defaultCfg0.head.num_repeats = 12;
        defaultCfg0.section[0].section_scan_type = 0;
        defaultCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg0.section[0].width_px = 9;
        defaultCfg0.section[0].num_patterns = 160;
        defaultCfg0.section[0].exposure_time = 0;
        list.Add(defaultCfg0);
        defaultCfg1.head.config_name = "Hadamard 2";
        defaultCfg1.head.scan_type = 2;
        defaultCfg1.head.num_sections = 1;
        defaultCfg1.head.num_repeats = 12;
        defaultCfg1.section[0].section_scan_type = 1;
        defaultCfg1.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg1.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg1.section[0].width_px = 9;
        defaultCfg1.section[0].num_patterns = 160;
        defaultCfg1.section[0].exposure_time = 0;
        list.Add(defaultCfg1);
      }
      else if (modelIdentifier == "R13")
      {
        defaultCfg0.head.config_name = "Column 3";
        defaultCfg0.head.scan_type = 2;
        defaultCfg0.head.num_sections = 1;
        defaultCfg0.head.num_repeats = 15;
        defaultCfg0.section[0].section_scan_type = 0;
        defaultCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg0.section[0].width_px = 12;
        defaultCfg0.section[0].num_patterns = 200;
        defaultCfg0.section[0].exposure_time = 1;
        list.Add(defaultCfg0);
        defaultCfg1.head.config_name = "Hadamard 3";
        defaultCfg1.head.scan_type = 2;
        defaultCfg1.head.num_sections = 1;
        defaultCfg1.head.num_repeats = 15;
        defaultCfg1.section[0].section_scan_type = 1;
        defaultCfg1.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg1.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg1.section[0].width_px = 12;
        defaultCfg1.section[0].num_patterns = 200;
        defaultCfg1.section[0].exposure_time = 1;
        list.Add(defaultCfg1);
      }
      else if (modelIdentifier == "T13" || modelIdentifier == "F13")
      {
        defaultCfg0.head.config_name = "Column 13";
        defaultCfg0.head.scan_type = 2;
        defaultCfg0.head.num_sections = 1;
        defaultCfg0.head.num_repeats = 6;
        defaultCfg0.section[0].section_scan_type = 0;
        defaultCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg0.section[0].width_px = 9;
        defaultCfg0.section[0].num_patterns = 228;
        defaultCfg0.section[0].exposure_time = 0;
        list.Add(defaultCfg0);
        defaultCfg1.head.config_name = "Hadamard 13";
        defaultCfg1.head.scan_type = 2;
        defaultCfg1.head.num_sections = 1;
        defaultCfg1.head.num_repeats = 6;
        defaultCfg1.section[0].section_scan_type = 1;
        defaultCfg1.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg1.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg1.section[0].width_px = 9;
        defaultCfg1.section[0].num_patterns = 228;
        defaultCfg1.section[0].exposure_time = 0;
        list.Add(defaultCfg1);
      }
      else
      {
        defaultCfg0.head.config_name = "Column 1";
        defaultCfg0.head.scan_type = 2;
        defaultCfg0.head.num_sections = 1;
        defaultCfg0.head.num_repeats = 6;
        defaultCfg0.section[0].section_scan_type = 0;
        defaultCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg0.section[0].width_px = 6;
        defaultCfg0.section[0].num_patterns = 228;
        defaultCfg0.section[0].exposure_time = 0;
        list.Add(defaultCfg0);
        defaultCfg1.head.config_name = "Hadamard 1";
        defaultCfg1.head.scan_type = 2;
        defaultCfg1.head.num_sections = 1;
        defaultCfg1.head.num_repeats = 6;
        defaultCfg1.section[0].section_scan_type = 1;
        defaultCfg1.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        defaultCfg1.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        defaultCfg1.section[0].width_px = 6;
        defaultCfg1.section[0].num_patterns = 228;
        defaultCfg1.section[0].exposure_time = 0;
        list.Add(defaultCfg1);
      }
      return list;
    }

    /// <summary>
    /// Activates index 1 for R11 and R13 and index 0 for every other identifier. In
    /// GetDefaultConfig's list for R11 and R13, position 1 holds the Hadamard config. A result of
    /// zero or below is returned unchanged; a positive result is replaced by the index that was
    /// set.
    /// </summary>
    public static int SetDefaultActiveConfig()
    {
      string modelIdentifier = Device.Get_Model_Identifier(false);
      int ret;
      if (modelIdentifier == "R11" || modelIdentifier == "R13")
      {
        ret = ScanConfig.SetTargetActiveScanIndex(1);
        if (ret <= 0) { return ret; }
        else { return 1; }
      }
      else
      {
        ret = ScanConfig.SetTargetActiveScanIndex(0);
        if (ret <= 0) { return ret; }
        else { return 0; }
      }
    }

    /// <summary>
    /// Builds one reference config named UserReference. Unlike GetDefaultConfig, it branches only
    /// on the identifier, and model names play no part. R11 uses a Hadamard section with 12
    /// repeats, and R13 uses a Hadamard section with 30 repeats and exposure_time 2. T13, F13 and
    /// all other identifiers use a Column section with 30 repeats, with width_px 9 for T13 and F13
    /// and 6 for the rest.
    /// </summary>
    public static SlewScanConfig GetFactoryReferenceConfig()
    {
      string modelIdentifier = Device.Get_Model_Identifier(false);
      // scanConfigIndex and the four unused section slots keep their zero defaults.
      SlewScanConfig factoryRefCfg0 = new SlewScanConfig();
      factoryRefCfg0.section = new SlewScanSection[SLEW_SCAN_MAX_SECTIONS];
      factoryRefCfg0.head.config_name = "UserReference";
      factoryRefCfg0.head.ScanConfig_serial_number = Device.DevInfo.SerialNumber;
      factoryRefCfg0.head.scan_type = 2;
      factoryRefCfg0.head.num_sections = 1;

      if (modelIdentifier == "R11")
      {
        factoryRefCfg0.head.num_repeats = 12;
        factoryRefCfg0.section[0].section_scan_type = 1;
        factoryRefCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        factoryRefCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        factoryRefCfg0.section[0].width_px = 9;
        factoryRefCfg0.section[0].num_patterns = 160;
        factoryRefCfg0.section[0].exposure_time = 0;
      }
      else if (modelIdentifier == "R13")
      {
        factoryRefCfg0.head.num_repeats = 30;
        factoryRefCfg0.section[0].section_scan_type = 1;
        factoryRefCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        factoryRefCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        factoryRefCfg0.section[0].width_px = 12;
        factoryRefCfg0.section[0].num_patterns = 200;
        factoryRefCfg0.section[0].exposure_time = 2;
      }
      else if (modelIdentifier == "T13" || modelIdentifier == "F13")
      {
        factoryRefCfg0.head.num_repeats = 30;
        factoryRefCfg0.section[0].section_scan_type = 0;
        factoryRefCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        factoryRefCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        factoryRefCfg0.section[0].width_px = 9;
        factoryRefCfg0.section[0].num_patterns = 228;
        factoryRefCfg0.section[0].exposure_time = 0;
      }
      else
      {
        factoryRefCfg0.head.num_repeats = 30;
        factoryRefCfg0.section[0].section_scan_type = 0;
        factoryRefCfg0.section[0].wavelength_start_nm = Device.DevInfo.MinWavelength;
        factoryRefCfg0.section[0].wavelength_end_nm = Device.DevInfo.MaxWavelength;
        factoryRefCfg0.section[0].width_px = 6;
        factoryRefCfg0.section[0].num_patterns = 228;
        factoryRefCfg0.section[0].exposure_time = 0;
      }
      return factoryRefCfg0;
    }
  }
}

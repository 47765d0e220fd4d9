/*
 * Runs the library once from a console, in the order a caller would: subscribe to SDK events, wait
 * for the background check to connect a device, configure and scan, save and reload a bin file,
 * run SNV on the absorbance, then drive the motor. Each call's result is only printed, so every
 * step runs even when an earlier one failed or no device was found. Scan results live in static
 * members of Scan that each scan, file read and import replace, and PrintScan reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BriraTia;
using BriraTia.Algorithm;

/// <summary>
/// A caller's short run through the library: connect, configure, scan with a new and a saved
/// reference, save and read back a bin file, preprocess, drive the motor.
/// Arguments: [bin file to write] [CSV scan file to import].
/// </summary>
internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Set by the OnDeviceConnected handler, so Main can block until the first connection
        // instead of polling.
        ManualResetEvent connected = new ManualResetEvent(false);
        SDK.OnDeviceFound += () => Console.WriteLine("Event: device found");
        SDK.OnBeginConnectingDevice += model => Console.WriteLine("Event: connecting {0}", model);
        SDK.OnDeviceConnected += serial => { Console.WriteLine("Event: connected {0}", serial); connected.Set(); };
        SDK.OnDeviceConnectionLost += withError => Console.WriteLine("Event: connection lost");
        SDK.OnDeviceError += message => Console.WriteLine("Event: device error: {0}", message);
        SDK.OnErrorStatusFound += () => Console.WriteLine("Event: error status {0}, code {1}", Device.ErrorStatus, Device.ErrorCode);
        SDK.OnBeginScan += () => Console.WriteLine("Event: scan begins");
        SDK.OnScanCompleted += () => Console.WriteLine("Event: scan completed");
        SDK.OnUSBConnectionBusy += () => Console.WriteLine("Event: USB connection busy");
        SDK.OnButtonScan += () => Console.WriteLine("Event: button scan");
        // Both values are in milliseconds: the connection check rearms every second, and a found
        // device is opened one second after it is seen.
        SDK.ConnectionCheckInterval = 1000;
        SDK.DeviceOpenDeley = 1000;
        // On a 15 s timeout the run goes on, and the calls below print their failures.
        Console.WriteLine("Waiting for the device: {0}", connected.WaitOne(15000) ? "connected" : "none found");

        Console.WriteLine("Device: {0}, serial {1}, {2}-{3} nm, identifier {4}", Device.DevInfo.ModelName, Device.DevInfo.SerialNumber,
            Device.DevInfo.MinWavelength, Device.DevInfo.MaxWavelength, Device.Get_Model_Identifier(false));

        ScanConfig.TargetConfig = ScanConfig.GetDefaultConfig();
        Console.WriteLine("SetConfigList: {0}", ScanConfig.SetConfigList());
        Console.WriteLine("GetConfigList: {0} ({1})", ScanConfig.GetConfigList(), string.Join(", ", ScanConfig.TargetConfig.Select(c => c.head.config_name)));
        Console.WriteLine("SetScanConfig({0}): {1}", ScanConfig.TargetConfig[0].head.config_name, ScanConfig.SetScanConfig(ScanConfig.TargetConfig[0]));
        // A new-reference scan fills no absorbance, so the previous-reference scan that follows is
        // the one PrintScan shows.
        Console.WriteLine("PerformScan(SCAN_REF_NEW): {0}", Scan.PerformScan(Scan.SCAN_REF_TYPE.SCAN_REF_NEW));
        Console.WriteLine("SaveReferenceScan: {0}", Scan.SaveReferenceScan());
        Console.WriteLine("PerformScan(SCAN_REF_PREV): {0}", Scan.PerformScan(Scan.SCAN_REF_TYPE.SCAN_REF_PREV));
        PrintScan();

        string binPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "BriraTia-example.dat");
        Console.WriteLine("SaveScanResultToBinFile({0}): {1}", binPath, Scan.SaveScanResultToBinFile(binPath, 'A', 'A'));
        // Reading the file and then calling GetScanResult(true) makes the file's data current, so
        // ScanDataLen counts the points read back.
        Console.WriteLine("ReadScanResultFromBinFile: {0}", Scan.ReadScanResultFromBinFile(binPath));
        Console.WriteLine("GetScanResult(true): {0}, points read back: {1}", Scan.GetScanResult(true), Scan.ScanDataLen);

        List<double[]> snv = new List<double[]>();
        string errMsg = "";
        // SNV works on a list of rows, so the absorbance goes in as one row; on failure errMsg
        // says why.
        Console.WriteLine("SNV: {0} {1}", Algorithm.SNV(new List<double[]> { Scan.Absorbance.ToArray() }, ref snv, ref errMsg), errMsg);
        if (snv.Count > 0)
            Console.WriteLine("SNV of the absorbance, first values: {0}", string.Join(", ", snv[0].Take(5).Select(v => v.ToString("F4"))));

        Console.WriteLine("Motor.Open: {0}", Motor.Open());
        Console.WriteLine("Motor.IsConnected: {0}", Motor.IsConnected());
        Console.WriteLine("Motor.SetSpeed(100): {0}", Motor.SetSpeed(100));
        Console.WriteLine("Motor.Start: {0}", Motor.Start());
        Console.WriteLine("Motor.Stop: {0}", Motor.Stop());
        Console.WriteLine("Motor.Close: {0}", Motor.Close());

        if (args.Length > 1)
        {
            Console.WriteLine("GetScanResult(true, true, {0}): {1}", args[1], Scan.GetScanResult(true, true, args[1]));
            PrintScan();
        }
    }

    /// <summary>
    /// Absorbance and reflectance can be shorter than the wavelength list, as after a new-reference
    /// scan, so missing values print as a dash.
    /// </summary>
    private static void PrintScan()
    {
        Console.WriteLine("Points: {0}", Scan.ScanDataLen);
        for (int i = 0; i < Math.Min(5, Scan.WaveLength.Count); i++)
            Console.WriteLine("  {0,8:F2} nm  absorbance {1}  reflectance {2}", Scan.WaveLength[i],
                i < Scan.Absorbance.Count ? Scan.Absorbance[i].ToString("F4") : "-", i < Scan.Reflectance.Count ? Scan.Reflectance[i].ToString("F4") : "-");
    }
}

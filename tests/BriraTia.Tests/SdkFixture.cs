using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BriraTia;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>
/// Subscribes every SDK event before the connection check first runs and waits for the stand-in
/// device to connect.
/// </summary>
public class SdkFixture
{
    /// <summary>
    /// SDK event callbacks write to this list while the test thread reads it, so every access takes
    /// the lock on the list.
    /// </summary>
    private readonly List<string> raised = new List<string>();

    [DllImport("isccpp")] public static extern void StandIn_SetAttached(int attached);
    [DllImport("isccpp")] public static extern void StandIn_SetDeviceInfo(ref Device.DeviceInfo info);
    [DllImport("isccpp")] public static extern int StandIn_PressButton();

    public SdkFixture()
    {
        SDK.OnDeviceFound += () => Add("Found");
        SDK.OnBeginConnectingDevice += model => Add("Begin:" + model);
        SDK.OnDeviceConnected += serial => Add("Connected:" + serial);
        SDK.OnDeviceConnectionLost += withError => Add("Lost");
        SDK.OnDeviceError += message => Add("Error:" + message);
        SDK.OnErrorStatusFound += () => Add("ErrorStatus");
        SDK.OnBeginScan += () => Add("BeginScan");
        SDK.OnScanCompleted += () => Add("ScanCompleted");
        SDK.OnUSBConnectionBusy += () => Add("Busy");
        SDK.OnButtonScan += () => Add("Button");
        // The handlers are attached before these settings and before the wait, so the "Connected:"
        // tag from the first connection check cannot be missed.
        SDK.ConnectionCheckInterval = 1000;
        SDK.DeviceOpenDeley = 1000;
        Assert.True(WaitFor("Connected:"), "the stand-in device did not connect");
    }

    private void Add(string name)
    {
        lock (raised) raised.Add(name);
    }

    public List<string> Raised
    {
        // A copy is returned, so callers can enumerate it while callbacks keep adding tags.
        get { lock (raised) return raised.ToList(); }
    }

    public void Clear()
    {
        lock (raised) raised.Clear();
    }

    /// <summary>
    /// WaitFor matches on a prefix, so "Connected:" matches any serial. Tags raised earlier still
    /// count, which is why Reconnect clears the list before it reattaches.
    /// </summary>
    public bool WaitFor(string prefix, int ms = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < ms)
        {
            if (Raised.Any(e => e.StartsWith(prefix)))
                return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>
    /// Presents another device and waits until the connection check has connected it.
    /// </summary>
    public void Reconnect(Device.DeviceInfo info)
    {
        StandIn_SetAttached(0);
        Assert.True(WaitFor("Lost"));
        StandIn_SetDeviceInfo(ref info);
        // Clearing after "Lost" and before reattaching ensures that an old "Connected:" tag cannot
        // satisfy the next WaitFor.
        Clear();
        // AutoSearch is on only while the device is reattached, and it is turned off once the
        // connection is seen.
        SDK.AutoSearch = true;
        StandIn_SetAttached(1);
        Assert.True(WaitFor("Connected:"));
        SDK.AutoSearch = false;
    }
}

/// <summary>
/// One SdkFixture is built for all test classes in the "SDK" collection, so the constructor's
/// connection wait runs only once.
/// </summary>
[CollectionDefinition("SDK")]
public class SdkCollection : ICollectionFixture<SdkFixture> { }

/// <summary>
/// Runs a class's tests in the order they are declared, for tests that share the device's state.
/// </summary>
public class InDeclarationOrderer : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
    {
        // OrderBy is stable, so cases that share a method, and therefore a token, keep the order
        // they came in.
        return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
    }
}

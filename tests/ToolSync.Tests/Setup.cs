using System.Globalization;
using System.Runtime.CompilerServices;
using SerialWrench;
using ToolSync.Data;

// The view models share static tool facts and one database file, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolSync.Tests;

internal static class Setup
{
    /// <summary>
    /// A fresh database file beside the test assembly, where DatabaseContext looks for it, and the
    /// culture of the wrench's dd/MM/yy dates, which the program parses with the current culture.
    /// </summary>
    [ModuleInitializer]
    internal static void FreshRun()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-GB");
        using var context = new DatabaseContext();
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
    }

    /// <summary>An Advanced 200 N⋅m wrench showing ft⋅lb over BLE, plugged in and connected.</summary>
    internal static SerialWrenchDevice Wrench(string serial)
    {
        var wrench = new SerialWrenchDevice { CalibrationInterval = 12 };
        wrench.Factory.AddRange(new[]
        {
            $"Serial Number: {serial}", "Part Number: DTW-200", "Line 2: 0", "Type: A", "Bluetooth Name: TG42",
            "Display Firmware: 1.4.2", "Motor Firmware: 2.0.1", "Capacity: 200", "Units: 1", "Line 9: 0",
            "Comms: 3", "Line 11: 0", "Line 12: 0", "Calibration Date: 15/03/24", "Line 14: 0", "Line 15: 0",
            "Cal Points: 5",
        });
        wrench.Connect(wrench.PortName, 921600);
        return wrench;
    }
}

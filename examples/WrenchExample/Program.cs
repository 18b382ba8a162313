/*
 * The wrench library's example, run against a simulated wrench: it gives the wrench its values,
 * turns Bluetooth on, scans, connects, reads the serial number, the category and the sleep time,
 * writes a new sleep time and reads it back, then makes one call of each further job group.
 */
using BleSimulator;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Logger;
using Wrench.API.WinUI3.Models;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

// The address given here is the one the scan callback below compares against, so only this
// simulated wrench completes the search.
var wrench = new SimulatedWrench(0x4856FFD98CFA, "TORQUE-01") { FirmwareVersion = "2.1.3.0", BatteryLevel = 87 };
wrench.Values["30"] = "SN-000123";  // serial number
wrench.Values["31"] = "3";          // model id 3: a Standard wrench
wrench.Values["01"] = "5";          // sleep time in minutes
wrench.Values["02"] = "12";         // calibration interval in months
wrench.Values["10"] = "1";          // preset lock on
wrench.Presets[1] = new() { ["18"] = "M8 BOLT", ["19"] = "002.0005.0020002", ["28"] = "3.5" };
// This queued result is what the offline report fetch further down is expected to return.
wrench.StoredResults.Enqueue(new SimulatedResult { Time = new DateTime(2024, 6, 15, 10, 30, 45), PeakTorque = 25.5f, TargetTorque = 25, TorquePass = true, Unit = 2 });

WrenchLogger.Instance.StartLogger();
// Call turns the callback into an awaitable tuple; only its Value is printed here, so an error
// would show just as false.
Console.WriteLine($"Bluetooth on: {(await Call<bool>(WrenchBluetoothAdapter.Instance.EnableBluetooth)).Value}");

var found = new TaskCompletionSource<BluetoothDetail>();
// The scan callback can run many times for the same wrench; TrySetResult keeps the first match and
// ignores the later ones, where SetResult would throw.
WrenchBluetoothAdapter.Instance.StartBleScan((detail, error) => { if (detail?.AddressInUlong == wrench.Address) found.TrySetResult(detail); });
var tool = await found.Task;
WrenchBluetoothAdapter.Instance.StopBleScan((stopped, error) => { });
Console.WriteLine($"Found: {tool.Name} {tool.Address}");

var connector = WrenchBluetoothConnector.Instance;
var connected = new TaskCompletionSource<bool>();
// The handler is attached before ConnectToDevice so an early status change is not missed, and
// TrySetResult ignores any later change, such as a disconnect.
connector.ConnectionChangedEventHandler += (isConnected, address, error) => connected.TrySetResult(isConnected && !error.HasError);
connector.ConnectToDevice(tool);
Console.WriteLine($"Connected: {await connected.Task}");

var identity = new WrenchIdentificationManager();
var reader = new WrenchSettingsReadManager();
Show("Serial number", await Call<string>(identity.ReadWrenchSerialNumber));
Show("Category", await Call<WrenchCategory?>(identity.ReadWrenchCategory));
Show("Sleep time", await Call<SleepTime?>(reader.ReadSleepTime));
var written = new TaskCompletionSource<ErrorCheck>();
// WriteSleepTime reports only an ErrorCheck, not a value and an error, so it cannot go through
// Call and gets its own completion source.
new WrenchSettingsWriteManager().WriteSleepTime(written.SetResult, SleepTime.ThirtyMinute);
Console.WriteLine($"Write sleep time {SleepTime.ThirtyMinute}: {((await written.Task).HasError ? "refused" : "done")}");
// Reading the value again shows whether the write reached the wrench.
Show("Sleep time read back", await Call<SleepTime?>(reader.ReadSleepTime));

Show("Battery %", await Call<string>(connector.GetBatteryStatus));
Show("Calibration interval", await Call<CalibrationInterval?>(new WrenchCalibrationManager().ReadCalibrationInterval));
Show("Preset lock", await Call<EnableDisable?>(new WrenchLockManager().ReadPresetLock));
// The lambda supplies the extra slot argument so ReadPreset fits the one-parameter shape that Call
// expects.
var preset = (await Call<WrenchPreset>(done => new WrenchPresetManager().ReadPreset(done, 1))).Value;
Console.WriteLine($"Preset 1: {preset?.Name} {preset?.MinTorque}-{preset?.MaxTorque} {preset?.Unit}, target {preset?.TargetTorque}");
var stored = await Call<TorqueFasteningDetail>(connector.FetchOfflineTorqueReport);
// The null-conditional accesses print blanks instead of throwing when the fetch returns no detail.
Console.WriteLine($"Stored result: {stored.Value?.PeakTorque} {stored.Value?.TorqueUnit} {stored.Value?.FinalResultStatus} at {stored.Value?.CreatedDateTime:u}");
var live = new TaskCompletionSource<TorqueFasteningDetail>();
// Subscribed before SendLiveResult so the pushed result has a listener when it arrives.
connector.LiveTorqueReportEventHandler += (result, error) => live.TrySetResult(result);
wrench.SendLiveResult(new SimulatedResult { Time = DateTime.Now, PeakTorque = 30.2f, TargetTorque = 30, TorquePass = true, Unit = 2 }, asciiForm: false);
// Awaiting the same completed task twice gives the same result both times.
Console.WriteLine($"Live result: {(await live.Task).PeakTorque} {(await live.Task).TorqueUnit}");
WrenchLogger.Instance.StopLogger();
// Max picks the lexically greatest file name from the list.
var logFile = (await Call<List<string>>(WrenchLogger.Instance.GetAllLogFiles)).Value.Max();
// The formatter prints a count instead of the text: "a\nb\n" splits into three pieces, because the
// empty piece after the last newline is counted too.
Show("Log lines", await Call<string>(done => WrenchLogger.Instance.ReadLogData(logFile, done)), text => text.Split('\n').Length.ToString());
WrenchLogger.Instance.DeleteLogFile(logFile, error => Console.WriteLine($"Log file deleted: {!error.HasError}"));

// An error takes precedence over the value; otherwise the formatter is used if one is given, else
// ToString, and a null value with no formatter prints nothing after the label.
static void Show<T>(string label, (T Value, ErrorCheck Error) result, Func<T, string> format = null) =>
    Console.WriteLine($"{label}: {(result.Error.HasError ? "error " + result.Error.Error : format?.Invoke(result.Value) ?? result.Value?.ToString())}");

// Call adapts a callback API, one that takes an Action of value and ErrorCheck, into a Task of
// that pair. TrySetResult ignores any second callback, and if start never calls back, the await
// never finishes.
static Task<(T Value, ErrorCheck Error)> Call<T>(Action<Action<T, ErrorCheck>> start)
{
    var done = new TaskCompletionSource<(T, ErrorCheck)>();
    start((value, error) => done.TrySetResult((value, error)));
    return done.Task;
}

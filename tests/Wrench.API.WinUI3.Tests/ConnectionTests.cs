/*
 * Drives the Bluetooth adapter and the connector against simulated wrenches: switching the radio
 * on, scanning with a service filter, connecting a second wrench beside the fixture's main one,
 * moving the active role between them, and losing a link in the middle of a write. Each
 * callback-style API call is awaited through small helpers that wrap the callback in a task, so
 * the assertions run in order. The main wrench belongs to the shared fixture, and each test first
 * gives it, through UseMain, the keyed replies that test needs.
 */
using System.Collections.Concurrent;
using Windows.Devices.Radios;
using Windows.Devices.WiFi;

namespace Wrench.API.WinUI3.Tests
{
    /// <summary>
    /// Every class in the "wrench" collection shares one WrenchFixture, and xUnit runs them one
    /// after another.
    /// </summary>
    [Collection("wrench")]
    public class ConnectionTests(WrenchFixture fx)
    {
        /// <summary>
        /// The adapter is a single shared instance, so the radio and scan state carry over from one
        /// test to the next.
        /// </summary>
        private readonly WrenchBluetoothAdapter adapter = WrenchBluetoothAdapter.Instance;

        [Fact]
        public async Task RadioIsSwitchedOnAndScanReportsOnlyWrenchesAdvertisingTheService()
        {
            // Switching the only radio off first lets the test see EnableBluetooth change the
            // state; Single throws if the machine reports more than one radio.
            await (await Radio.GetRadiosAsync()).Single().SetStateAsync(RadioState.Off);
            await Is(false, adapter.IsBluetoothEnabled);
            // A machine without Wi-Fi: only radio access counts.
            WiFiAdapter.AccessStatus = WiFiAccessStatus.DeniedBySystem;
            // With Wi-Fi access denied, enabling must still succeed. The finally block restores
            // Allowed so later tests see normal access.
            try { await Is(true, adapter.EnableBluetooth); }
            finally { WiFiAdapter.AccessStatus = WiFiAccessStatus.Allowed; }
            await Is(true, adapter.IsBluetoothEnabled);

            // This address must come back formatted as "11:22:33:44:55:66", one byte pair per
            // group with the most significant byte first.
            var advertising = new SimulatedWrench(0x112233445566, "SCAN-ME");
            var silent = new SimulatedWrench(0x665544332211, "SILENT");
            // A wrench that advertises no service is one the scan has to leave out.
            silent.AdvertisedServices.Clear();
            var seen = new ConcurrentQueue<BluetoothDetail>();
            var found = new TaskCompletionSource();
            // Sightings may arrive on other threads and more than once, hence the concurrent queue
            // and TrySetResult.
            adapter.StartBleScan((detail, error) =>
            {
                seen.Enqueue(detail);
                if (detail.AddressInUlong == advertising.Address)
                    found.TrySetResult();
            });
            // WaitAsync makes the test fail after 10 seconds instead of hanging when the wrench is
            // never seen.
            await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The extra half second gives the silent wrench time to be reported if the filter let
            // it through.
            await Task.Delay(500);
            await Is(true, done => adapter.StopBleScan(done));
            var count = seen.Count;
            await Task.Delay(500);

            // The count taken right after the stop must not grow in the next half second, so no
            // callbacks come after StopBleScan.
            Assert.Equal(count, seen.Count);
            Assert.Contains(seen, d => d.Name == "SCAN-ME" && d.Address == "11:22:33:44:55:66" && d.IsInRange);
            Assert.DoesNotContain(seen, d => d.AddressInUlong == silent.Address);
        }

        [Fact]
        public async Task TwoWrenchesConnectAndTheActiveOneAnswersUntilDisconnected()
        {
            await fx.UseMain(("30", "SERIAL-A"));
            var second = NewWrench(0x0A0B0C0D0E0F, "WRENCH-B");
            second.BatteryLevel = 55;
            second.Values["30"] = "SERIAL-B";
            var identity = new WrenchIdentificationManager();

            // Connecting makes the new wrench the active one, which the list check below confirms.
            var (connected, error) = await Connect(second);
            Assert.True(connected);
            Assert.False(error.HasError);
            var (list, _) = await Call<List<BluetoothDetail>>(Connector.GetAllConnectedWrenches);
            // Order sorts the actual addresses, so the expected array must itself be written in
            // ascending order.
            Assert.Equal(new[] { second.Address, fx.Main.Address }, list.Select(d => d.AddressInUlong).Order());
            Assert.True(list.Single(d => d.IsActive).AddressInUlong == second.Address);

            foreach (var (wrench, serial) in new[] { (fx.Main, "SERIAL-A"), (second, "SERIAL-B") })
            {
                // After each switch, the serial read must come from that wrench, so commands
                // follow the active wrench.
                Assert.False((await Call<BluetoothDetail>(done => Connector.SetActiveWrench(Detail(wrench), done))).Error.HasError);
                Assert.Equal(Hex(wrench.Address), (await Call<BluetoothDetail>(Connector.GetActiveWrench)).Value.Address);
                await Is(serial, identity.ReadWrenchSerialNumber);
            }
            // The second wrench was made active last, so the battery read returns its level of 55.
            await Is("55", Connector.GetBatteryStatus);

            // A write still waiting for its status read when the link goes reports the loss and
            // frees the command gate.
            var dropped = NextConnectionChange(second);
            // The write is left running and is not awaited, so it is still pending when the
            // disconnect goes out.
            var lostWrite = Write(done => new WrenchSettingsWriteManager().WriteDateTime(done, DateTime.Now));
            await Ok(new WrenchSettingsWriteManager().WriteDisconnectConnection);
            Assert.True((await lostWrite).HasError);
            Assert.False((await dropped).Connected);
            Assert.False(second.IsConnected);
            (list, _) = await Call<List<BluetoothDetail>>(Connector.GetAllConnectedWrenches);
            Assert.Equal(fx.Main.Address, list.Single().AddressInUlong);

            // With no active wrench left, a live result from the other one still arrives.
            var live = new TaskCompletionSource<(TorqueFasteningDetail Detail, ErrorCheck Error)>();
            // The delegate is kept in a variable so the finally block can remove this same handler
            // from the shared connector.
            WrenchBluetoothConnector.LiveTorqueReportDelegate handler = (detail, liveError) => live.TrySetResult((detail, liveError));
            Connector.LiveTorqueReportEventHandler += handler;
            try
            {
                fx.Main.SendLiveResult(new SimulatedResult { Time = new DateTime(2024, 6, 15, 10, 30, 45), PeakTorque = 20, TargetTorque = 20, TorquePass = true, Unit = 2 }, false);
                var (detail, liveError) = await live.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.False(liveError.HasError, liveError.Error);
                // The result names the main wrench but marks it inactive, since no wrench is
                // active after the drop.
                Assert.Equal((Hex(fx.Main.Address), false), (detail.ActiveBluetoothDetail.Address, detail.ActiveBluetoothDetail.IsActive));
            }
            finally { Connector.LiveTorqueReportEventHandler -= handler; }
            // Making the main wrench active again is confirmed by the serial read that follows.
            Assert.False((await Call<BluetoothDetail>(done => Connector.SetActiveWrench(Detail(fx.Main), done))).Error.HasError);
            await Is("SERIAL-A", identity.ReadWrenchSerialNumber);
        }

        [Fact]
        public async Task AWrenchWhoseSetupFailsLeavesTheActiveOneAnswering()
        {
            await fx.UseMain(("30", "SERIAL-A"));
            var failing = NewWrench(0x0C0D0E0F1011, "WRENCH-C");
            // Refusing indications makes this wrench's connection setup fail.
            failing.RefusesIndications = true;

            var (connected, error) = await Connect(failing);
            Assert.False(connected);
            Assert.True(error.HasError);
            // 80 is the main wrench's battery reading, so the active wrench is still the main one
            // after the failed connect.
            await Is("80", Connector.GetBatteryStatus);
            await Is("SERIAL-A", new WrenchIdentificationManager().ReadWrenchSerialNumber);
        }
    }
}

using System.Collections.Concurrent;
using Windows.Devices.Radios;

namespace Wrench.API.WinUI3.Tests
{
    [Collection("wrench")]
    public class ConnectionTests(WrenchFixture fx)
    {
        private readonly WrenchBluetoothAdapter adapter = WrenchBluetoothAdapter.Instance;

        [Fact]
        public async Task RadioIsSwitchedOnAndScanReportsOnlyWrenchesAdvertisingTheService()
        {
            await (await Radio.GetRadiosAsync()).Single().SetStateAsync(RadioState.Off);
            await Is(false, adapter.IsBluetoothEnabled);
            await Is(true, adapter.EnableBluetooth);
            await Is(true, adapter.IsBluetoothEnabled);

            var advertising = new SimulatedWrench(0x112233445566, "SCAN-ME");
            var silent = new SimulatedWrench(0x665544332211, "SILENT");
            silent.AdvertisedServices.Clear();
            var seen = new ConcurrentQueue<BluetoothDetail>();
            var found = new TaskCompletionSource();
            adapter.StartBleScan((detail, error) =>
            {
                seen.Enqueue(detail);
                if (detail.AddressInUlong == advertising.Address)
                    found.TrySetResult();
            });
            await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await Task.Delay(500);
            await Is(true, done => adapter.StopBleScan(done));
            var count = seen.Count;
            await Task.Delay(500);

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

            var (connected, error) = await Connect(second);
            Assert.True(connected);
            Assert.False(error.HasError);
            var (list, _) = await Call<List<BluetoothDetail>>(Connector.GetAllConnectedWrenches);
            Assert.Equal(new[] { second.Address, fx.Main.Address }, list.Select(d => d.AddressInUlong).Order());
            Assert.True(list.Single(d => d.IsActive).AddressInUlong == second.Address);

            foreach (var (wrench, serial) in new[] { (fx.Main, "SERIAL-A"), (second, "SERIAL-B") })
            {
                Assert.False((await Call<BluetoothDetail>(done => Connector.SetActiveWrench(Detail(wrench), done))).Error.HasError);
                Assert.Equal(Hex(wrench.Address), (await Call<BluetoothDetail>(Connector.GetActiveWrench)).Value.Address);
                await Is(serial, identity.ReadWrenchSerialNumber);
            }
            await Is("55", Connector.GetBatteryStatus);

            var dropped = NextConnectionChange(second);
            await Ok(new WrenchSettingsWriteManager().WriteDisconnectConnection);
            Assert.False((await dropped).Connected);
            Assert.False(second.IsConnected);
            (list, _) = await Call<List<BluetoothDetail>>(Connector.GetAllConnectedWrenches);
            Assert.Equal(fx.Main.Address, list.Single().AddressInUlong);
        }
    }
}

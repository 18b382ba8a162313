/*
 * One connected simulated wrench shared by every test: the library's singletons and the simulated
 * radio are process-wide, so all tests run in one collection, one after another. Helpers turn the
 * library's callbacks into awaitable results with a timeout.
 */

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wrench.API.WinUI3.Tests
{
    [CollectionDefinition("wrench")]
    public class WrenchCollection : ICollectionFixture<WrenchFixture> { }

    public class WrenchFixture : IAsyncLifetime
    {
        public static readonly WrenchBluetoothConnector Connector = WrenchBluetoothConnector.Instance;
        public readonly SimulatedWrench Main = NewWrench(0xA1B2C3D4E5F6, "WRENCH-A");

        public static SimulatedWrench NewWrench(ulong address, string name) =>
            new SimulatedWrench(address, name) { FirmwareVersion = "2.1.3.0", BatteryLevel = 80 };

        public async Task InitializeAsync()
        {
            Assert.True((await Call<bool>(WrenchBluetoothAdapter.Instance.EnableBluetooth)).Value);
            Assert.True((await Connect(Main)).Connected);
        }

        public Task DisposeAsync() => Task.CompletedTask;

        /// <summary>Gives Main the values (code, value text), connects it again if a test dropped it and
        /// makes it the active wrench.</summary>
        public async Task UseMain(params (string Code, string Value)[] values)
        {
            foreach (var (code, value) in values)
                Main.Values[code] = value;
            var (list, _) = await Call<List<BluetoothDetail>>(Connector.GetAllConnectedWrenches);
            if (!list.Any(d => d.AddressInUlong == Main.Address))
                Assert.True((await Connect(Main)).Connected);
            Assert.False((await Call<BluetoothDetail>(done => Connector.SetActiveWrench(Detail(Main), done))).Error.HasError);
        }

        public static string Hex(ulong address) => string.Join(":", address.ToString("X12").Chunk(2).Select(c => new string(c)));

        public static BluetoothDetail Detail(SimulatedWrench w) => new BluetoothDetail { Name = w.Name, Address = Hex(w.Address), AddressInUlong = w.Address };

        public static async Task<(bool Connected, ErrorCheck Error)> Connect(SimulatedWrench w)
        {
            var change = NextConnectionChange(w);
            Connector.ConnectToDevice(Detail(w));
            return await change;
        }

        /// <summary>The next ConnectionChangedEventHandler report about the given wrench.</summary>
        public static async Task<(bool Connected, ErrorCheck Error)> NextConnectionChange(SimulatedWrench w)
        {
            var done = new TaskCompletionSource<(bool, ErrorCheck)>();
            WrenchBluetoothConnector.ConnectionDelegate handler = (connected, address, error) =>
            {
                if (address == Hex(w.Address))
                    done.TrySetResult((connected, error));
            };
            Connector.ConnectionChangedEventHandler += handler;
            try { return await done.Task.WaitAsync(TimeSpan.FromSeconds(60)); }
            finally { Connector.ConnectionChangedEventHandler -= handler; }
        }

        public static Task<(T Value, ErrorCheck Error)> Call<T>(Action<Action<T, ErrorCheck>> start)
        {
            var done = new TaskCompletionSource<(T, ErrorCheck)>();
            start((value, error) => done.TrySetResult((value, error)));
            return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        public static Task<ErrorCheck> Write(Action<Action<ErrorCheck>> start)
        {
            var done = new TaskCompletionSource<ErrorCheck>();
            start(error => done.TrySetResult(error));
            return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        /// <summary>Reads through the library and checks the value arrived without error.</summary>
        public static async Task Is<T>(T expected, Action<Action<T, ErrorCheck>> read)
        {
            var (value, error) = await Call(read);
            Assert.False(error.HasError, error.Error);
            Assert.Equal(expected, value);
        }

        public static async Task Ok(Action<Action<ErrorCheck>> write)
        {
            var error = await Write(write);
            Assert.False(error.HasError, error.Error);
        }

        /// <summary>Reads the value the wrench was given, writes through the library and reads the written value back.</summary>
        public static async Task Change<T>(T before, Action<Action<T, ErrorCheck>> read, Action<Action<ErrorCheck>> write, T after)
        {
            await Is(before, read);
            await Ok(write);
            await Is(after, read);
        }
    }
}

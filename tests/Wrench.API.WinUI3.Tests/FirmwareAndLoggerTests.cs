/*
 * Runs a firmware install and the logger from start to finish against the fixture's main wrench. A
 * file named for another category is refused with a message. The matching file then passes,
 * reports no progress errors, and must end up byte for byte in the simulated wrench. The logger
 * records one serial-number read, and its file is read back, listed and deleted.
 */
using Wrench.API.WinUI3.Logger;
using static Wrench.API.WinUI3.Bluetooth.WrenchFirmwareUpdateManager;

namespace Wrench.API.WinUI3.Tests
{
    [Collection("wrench")]
    public class FirmwareAndLoggerTests(WrenchFixture fx)
    {
        [Fact]
        public async Task FirmwareUpdatePassesThroughTheBootloaderAndRefusesAnotherCategorysFile()
        {
            // A model reply of 3 maps to the Standard category, going by the category table in
            // SettingsTests, so only the standard file name fits.
            await fx.UseMain(("31", "3"));
            var image = new byte[150];
            // The fixed seed gives the same image on every run.
            new Random(7).NextBytes(image);
            var progressErrors = new List<string>();

            async Task<(FirmwareUpdateStatus, ErrorCheck)> Install(string fileName)
            {
                var done = new TaskCompletionSource<(FirmwareUpdateStatus, ErrorCheck)>();
                // The progress callback collects only errors, and the final assertion expects
                // none.
                Instance.StartFirmwareInstallation(image, fileName, (status, error) => done.TrySetResult((status, error)),
                    (step, text, error) => { if (error.HasError) progressErrors.Add(error.Error); });
                // Installs go through the bootloader, so they get a much longer timeout than the
                // other calls.
                return await done.Task.WaitAsync(TimeSpan.FromSeconds(90));
            }

            var (status, error) = await Install("2200_micro.bin");
            Assert.Equal((FirmwareUpdateStatus.Fail, "Please select the correct firmware file."), (status, error.Error));
            (status, error) = await Install("3200_standard.bin");
            Assert.Equal(FirmwareUpdateStatus.Pass, status);
            Assert.Empty(progressErrors);
            Assert.Equal(image, fx.Main.InstalledImage);
        }

        [Fact]
        public async Task LoggerWritesReadsListsAndDeletesItsFile()
        {
            await fx.UseMain(("30", "LOGGED"));
            var logger = WrenchLogger.Instance;

            logger.StartLogger();
            await Is("LOGGED", new WrenchIdentificationManager().ReadWrenchSerialNumber);
            logger.StopLogger();
            // The half-second pause gives the log file time to be written before it is listed and
            // read.
            await Task.Delay(500);
            // Max picks the file name that sorts last among the log files.
            var file = (await Call<List<string>>(logger.GetAllLogFiles)).Value.Max();
            var text = (await Call<string>(done => logger.ReadLogData(file, done))).Value;

            // Each log line names the wrench, and both the command sent and the reply to it are
            // logged.
            Assert.Contains("WRENCH-A -- Command Read - 9830", text);
            Assert.Contains("WRENCH-A -- BleStack Command Response - 9830LOGGED", text);
            await Ok(done => logger.DeleteLogFile(file, done));
            Assert.DoesNotContain(file, (await Call<List<string>>(logger.GetAllLogFiles)).Value);
            // Reading a deleted file reports an error rather than returning text.
            Assert.True((await Call<string>(done => logger.ReadLogData(file, done))).Error.HasError);
        }
    }
}

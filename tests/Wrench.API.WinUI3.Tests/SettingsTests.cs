
/*
 * Exercises the identification, settings, calibration and lock managers against the fixture's main
 * wrench, whose replies sit in a dictionary keyed by two-digit codes. Each test seeds those codes
 * through UseMain, checks the typed reads, writes changes, and then checks either the next read or
 * the raw stored value. Change is given the expected first reading, the read call, a write, and
 * the expected reading after the write. Writes that are refused must report an error and leave the
 * stored values as they were.
 */
namespace Wrench.API.WinUI3.Tests
{
    [Collection("wrench")]
    public class SettingsTests(WrenchFixture fx)
    {
        /// <summary>
        /// This is the wrench's live dictionary, so changing it here changes what the next read
        /// returns.
        /// </summary>
        private Dictionary<string, string> Values => fx.Main.Values;

        [Fact]
        public async Task IdentityReadsTheWrenchValuesAndAssetIdWritesBack()
        {
            await fx.UseMain(("31", "3"), ("36", "CTECH-250"), ("37", "3.2.1"), ("41", "2.1"), ("30", "SN-42"), ("11", "ASSET 1"));
            var id = new WrenchIdentificationManager();

            // The manager builds the model ID from the seeded replies, here "Ftlb250".
            await Is("Ftlb250", id.ReadWrenchModelID);
            await Is("CTECH-250", id.ReadWrenchModelNumber);
            await Is("3.2.1", id.ReadWrenchFirmwareNumber);
            await Is<decimal?>(2.1m, id.ReadBleProtocolVersion);
            await Is("SN-42", id.ReadWrenchSerialNumber);
            await Is("ASSET 1", id.ReadWrenchAssetID);
            // Each model number maps to a category; 45 and 95 fall outside every known category
            // and give UNKNOWN.
            foreach (var (model, category) in new[] { (3, WrenchCategory.Standard), (22, WrenchCategory.StandardCTECHB), (35, WrenchCategory.Screwdriver),
                (45, WrenchCategory.UNKNOWN), (55, WrenchCategory.MicroCTECH), (65, WrenchCategory.CTM), (75, WrenchCategory.EBT), (95, WrenchCategory.UNKNOWN) })
            {
                Values["31"] = model.ToString();
                await Is<WrenchCategory?>(category, id.ReadWrenchCategory);
            }

            // The asset ID is stored upper-cased.
            await Ok(done => id.WriteWrenchAssetID(done, "line-7"));
            await Is("LINE-7", id.ReadWrenchAssetID);
            // A 16-character asset ID is refused, and the earlier value stays.
            Assert.True((await Write(done => id.WriteWrenchAssetID(done, new string('A', 16)))).HasError);
            Assert.Equal("LINE-7", Values["11"]);
        }

        [Fact]
        public async Task SettingsReadTypedValuesAndWritesChangeTheReads()
        {
            await fx.UseMain(("31", "3"), ("00", "2"), ("01", "10"), ("03", "3"), ("04", "1234"), ("05", "1"), ("06", "0"), ("07", "2"),
                ("08", "D"), ("09", "1"), ("13", "3"), ("15", "-250"), ("45", "1"), ("46", "0"), ("33", "045090P"), ("42", "10414240"));
            var read = new WrenchSettingsReadManager();
            var write = new WrenchSettingsWriteManager();

            await Change<Vibrate?>(Vibrate.Target, read.ReadVibrationState, done => write.WriteVibratorState(done, Vibrate.Minimum), Vibrate.Minimum);
            await Change<SleepTime?>(SleepTime.TenMinute, read.ReadSleepTime, done => write.WriteSleepTime(done, SleepTime.FourHundredEightyMinute), SleepTime.FourHundredEightyMinute);
            await Change<Language?>(Language.German, read.ReadLanguage, done => write.WriteLanguage(done, Language.Dutch), Language.Dutch);
            // Clearing the cycle count makes the next read return 0.
            await Change<int?>(1234, read.ReadCycleCount, write.WriteClearCycleCount, 0);
            await Change<EnableDisable?>(EnableDisable.Enabled, read.ReadKeyBeep, done => write.WriteKeyBeep(done, EnableDisable.Disabled), EnableDisable.Disabled);
            await Change<EnableDisable?>(EnableDisable.Disabled, read.ReadBackLight, done => write.WriteToggleBackLight(done, EnableDisable.Enabled), EnableDisable.Enabled);
            await Change<BatteryType?>(BatteryType.NiMh, read.ReadBatteryType, done => write.WriteBatteryType(done, BatteryType.Lithium), BatteryType.Lithium);
            await Change<DecimalMark?>(DecimalMark.EuropeanDeciamlmark, read.ReadDecimalMark, done => write.WriteDecimalMark(done, DecimalMark.USDeciamlmark), DecimalMark.USDeciamlmark);
            await Change<TargetBeep?>(TargetBeep.Both, read.ReadTargetBeep, done => write.WriteTargetBeep(done, TargetBeep.Minimum), TargetBeep.Minimum);
            // 15000 is accepted as an offset; the next test shows that 15001 is refused.
            await Change<int?>(-250, read.ReadWrenchOffset, done => write.WriteWrenchOffset(done, 15000), 15000);
            await Change<EnableDisable?>(EnableDisable.Enabled, read.ReadOnlineBackup, done => write.WriteOnlineBackup(done, EnableDisable.Disabled), EnableDisable.Disabled);
            await Change<GreenLEDOn?>(GreenLEDOn.Minimum, read.ReadGreenLed, done => write.WriteGreenLed(done, GreenLEDOn.Target), GreenLEDOn.Target);
            // Queuing one stored result makes the count 1, and deleting the queue brings it back
            // to 0.
            fx.Main.StoredResults.Enqueue(new SimulatedResult());
            await Change<int?>(1, read.ReadOfflineQueuedTorqueCount, write.WriteDeleteOfflineQueuedTorque, 0);
            var angle = (await Call<AngleData>(read.ReadAngleData)).Value;
            // "045090P" reads as a peak of 45, a target of 90 and a pass.
            Assert.Equal((45, 90, FasteningStatus.Pass), (angle.PeakAngle, angle.TargetAngle, angle.AngleResultStatus));
            // Both replies give a minimum of 10.0. The second, with non-digit filler in the
            // middle, still yields its trailing 250.5 as the maximum.
            foreach (var (reply, max) in new[] { ("10.0025002", 250.0), ("10.00xxx02250.5", 250.5) })
            {
                Values["34"] = reply;
                var range = (await Call<WrenchRange>(read.ReadWrenchRange)).Value;
                Assert.Equal((10.0, max, Units.NM), (range.MinTorque, range.MaxTorque, range.NativeUnit));
            }
            // The unit reply gives five units, each with its own precision, in this order.
            var units = (await Call<List<UnitPrecision>>(read.ReadAvailabeUnitsAndPrecision)).Value;
            Assert.Equal(new[] { (Units.FTLB, Precision.Tenths), (Units.INLB, Precision.Ones), (Units.NM, Precision.Tenths), (Units.KGM, Precision.Hundredths), (Units.CNM, Precision.Ones) },
                units.Select(u => (u.Unit, u.Precision)));

            // "D" reports all three modes on; writing one mode turns it on alone.
            var modes = new (Action<Action<ErrorCheck>> Write, Action<Action<EnableDisable?, ErrorCheck>> Read)[]
            {
                (done => write.WriteEnableDisableTHENMode(done, EnableDisable.Enabled), read.ReadEnableDisableTHENMode),
                (done => write.WriteEnableDisableANDMode(done, EnableDisable.Enabled), read.ReadEnableDisableANDMode),
                (done => write.WriteEnableDisablePrevailingTorqueMode(done, EnableDisable.Enabled), read.ReadEnableDisablePrevailingTorqueMode),
            };
            // With "D", all three modes read as enabled.
            foreach (var mode in modes)
                await Is<EnableDisable?>(EnableDisable.Enabled, mode.Read);
            foreach (var mode in modes)
            {
                // After each write, only the written mode reads as enabled and the other two read
                // as disabled.
                await Ok(mode.Write);
                foreach (var other in modes)
                    await Is<EnableDisable?>(other == mode ? EnableDisable.Enabled : EnableDisable.Disabled, other.Read);
            }
            // Disabling the last mode written is also reflected in the next read.
            await Change<EnableDisable?>(EnableDisable.Enabled, read.ReadEnableDisablePrevailingTorqueMode,
                done => write.WriteEnableDisablePrevailingTorqueMode(done, EnableDisable.Disabled), EnableDisable.Disabled);
            await Ok(done => write.WriteDateTime(done, new DateTime(2024, 3, 9, 14, 5, 0)));
            await Ok(done => write.WriteLedOnOff(done, LedState.TurnOn));
            await Ok(done => write.WriteRepeatTorqueCycle(done, 7));
            // 9 March 2024 at 14:05 is stored as month, day, year, hour and minute,
            // "030920241405". LED on is stored as "1" and a repeat of 7 as "007".
            Assert.Equal(("030920241405", "1", "007"), (Values["22"], Values["23"], Values["26"]));
        }

        [Fact]
        public async Task SettingsWritesRefusedByGateRangeOrWrenchStatusChangeNothing()
        {
            // Model 65 is the CTM category, on which the backlight and THEN-mode writes are
            // refused.
            await fx.UseMain(("31", "65"), ("06", "0"), ("08", "0"), ("15", "5"), ("01", "10"), ("26", "001"));
            var write = new WrenchSettingsWriteManager();

            Assert.True((await Write(done => write.WriteToggleBackLight(done, EnableDisable.Enabled))).HasError);
            Assert.True((await Write(done => write.WriteEnableDisableTHENMode(done, EnableDisable.Enabled))).HasError);
            // 15001 is one above the largest accepted offset.
            Assert.True((await Write(done => write.WriteWrenchOffset(done, 15001))).HasError);
            // Model 35 is a screwdriver, which refuses even an offset of 100.
            Values["31"] = "35";
            Assert.True((await Write(done => write.WriteWrenchOffset(done, 100))).HasError);
            // 1000 is above the largest repeat count the tool accepts.
            Assert.True((await Write(done => write.WriteRepeatTorqueCycle(done, 1000))).HasError);
            // A write status of 3 for key 01 makes the wrench reject the write. Removing it
            // afterwards stops the next test from being affected.
            fx.Main.WriteStatus["01"] = 3;
            var refused = await Write(done => write.WriteSleepTime(done, SleepTime.TwoMinute));
            fx.Main.WriteStatus.Remove("01");

            Assert.Equal((true, "Incorrect parameter value"), (refused.HasError, refused.Error));
            // No refused write changed any stored value.
            Assert.Equal(("0", "0", "5", "10", "001"), (Values["06"], Values["08"], Values["15"], Values["01"], Values["26"]));
        }

        [Fact]
        public async Task CalibrationSettingsReadAndWriteBack()
        {
            // "01000250" holds a warning count of 100 and a lock count of 250. The date is read
            // day first, and the leading space before 42 is ignored.
            await fx.UseMain(("02", "6"), ("12", "3"), ("17", "01000250"), ("32", "15/03/2024"), ("35", " 42"));
            var calibration = new WrenchCalibrationManager();

            await Change<CalibrationInterval?>(CalibrationInterval.SixMonth, calibration.ReadCalibrationInterval,
                done => calibration.WriteCalibrationInterval(done, CalibrationInterval.TwelveMonth), CalibrationInterval.TwelveMonth);
            await Change<CalibrationWarningDays?>(CalibrationWarningDays.ThreeDay, calibration.ReadCalibrationWarningDays,
                done => calibration.WriteCalibrationWarningDays(done, CalibrationWarningDays.TenDay), CalibrationWarningDays.TenDay);
            await Is<DateTime?>(new DateTime(2024, 3, 15), calibration.ReadLastCalibrationDate);
            await Is<int?>(42, calibration.ReadCyclesSinceLastCalibration);
            var cycles = (await Call<CalibrationCycleOption>(calibration.ReadCalibrationCycleOption)).Value;
            Assert.Equal((100, 250), (cycles.WarningCount, cycles.LockCount));

            // 5000 is accepted as a lock count, but 5001 is refused, and the earlier pair stays
            // stored.
            await Ok(done => calibration.WriteCalibrationCycleOption(done, new CalibrationCycleOption { WarningCount = 4999, LockCount = 5000 }));
            Assert.True((await Write(done => calibration.WriteCalibrationCycleOption(done, new CalibrationCycleOption { WarningCount = 1, LockCount = 5001 }))).HasError);
            cycles = (await Call<CalibrationCycleOption>(calibration.ReadCalibrationCycleOption)).Value;
            Assert.Equal((4999, 5000), (cycles.WarningCount, cycles.LockCount));
        }

        [Fact]
        public async Task LocksReadWriteAndLockUnlock()
        {
            // A disconnect-lock reply of 2 reads as lock on disconnect, unlock on connect.
            await fx.UseMain(("10", "0"), ("16", "1"), ("29", "2"));
            var locks = new WrenchLockManager();

            await Change<EnableDisable?>(EnableDisable.Disabled, locks.ReadPresetLock, done => locks.WritePresetLock(done, EnableDisable.Enabled), EnableDisable.Enabled);
            await Change<EnableDisable?>(EnableDisable.Enabled, locks.ReadMenuLock, done => locks.WriteMenuLock(done, EnableDisable.Disabled), EnableDisable.Disabled);
            await Change<DisconnectLock?>(DisconnectLock.LockOnDisconnectUnlockOnConnect, locks.ReadDisconnectLock,
                done => locks.WriteDisconnectLock(done, DisconnectLock.LockOnConnectUntilUnlockOrPresetReceived), DisconnectLock.LockOnConnectUntilUnlockOrPresetReceived);
            foreach (var state in new[] { LockUnlockState.Lock, LockUnlockState.Unlock })
            {
                await Ok(done => locks.WriteLockUnlockWrench(done, state));
                // The lock state is stored as its integer value under key 24.
                Assert.Equal(((int)state).ToString(), Values["24"]);
            }
        }
    }
}

/*
 * Checks that presets can be read, written, validated and deleted, and that stored and live
 * fastening results are decoded, against the fixture's main wrench. The two sample results differ
 * on every axis: positive against negative torque, torque pass against angle pass, small against
 * large counts. Each decoded record is compared field by field through the tuples that Fields
 * builds. Steps that change the culture or the indication behaviour restore it in finally blocks,
 * because the fixture is shared.
 */
using System.Globalization;

namespace Wrench.API.WinUI3.Tests
{
    [Collection("wrench")]
    public class PresetAndResultTests(WrenchFixture fx)
    {
        /// <summary>
        /// First passes on torque only with a positive peak; Second passes on angle only, with a
        /// negative peak and the largest preset ID and counts used in these tests.
        /// </summary>
        private static readonly SimulatedResult First = new SimulatedResult { Time = new DateTime(2024, 6, 15, 10, 30, 45), PeakTorque = 25.5f, TargetTorque = 25,
            PeakAngle = 300, TargetAngle = 290, TorquePass = true, PresetType = 3, Unit = 2, PresetId = 3, BatchCount = 2, CycleCount = 5 };
        private static readonly SimulatedResult Second = new SimulatedResult { Time = new DateTime(2025, 1, 2, 3, 4, 5), PeakTorque = -12.25f, TargetTorque = 12,
            PeakAngle = 45, TargetAngle = 90, AnglePass = true, PresetType = 1, Unit = 0, PresetId = 63, BatchCount = 511, CycleCount = 511 };

        /// <summary>
        /// Fields returns a boxed tuple, so one Assert.Equal compares every field and a failure
        /// shows the whole tuple.
        /// </summary>
        private static object Fields(WrenchPreset p) => (p.ID, p.Name, p.PresetType, p.MinTorque, p.MaxTorque, p.TargetTorque, p.Unit, p.BatchSize,
            p.IsBatched, p.DirectionAndLock, p.UsePresetHeadLength, p.HeadLength, p.MinAngle, p.MaxAngle, p.TargetAngle);

        private static object Fields(TorqueFasteningDetail d) => (d.PeakTorque, d.TargetTorque, d.PeakAngle, d.TargetAngle, d.TorqueUnit, d.PresetType,
            d.TorqueResultStatus, d.AngleResultStatus, d.FinalResultStatus, d.PresetDirection, d.IsLastRecord);

        [Fact]
        public async Task PresetsAreReadWrittenValidatedAndDeleted()
        {
            // The range reply gives 10 to 250 N⋅m, going by the range check in SettingsTests,
            // which is why a maximum of 280 is refused below.
            await fx.UseMain(("31", "3"), ("34", "10.0025002"), ("42", "10414240"));
            var presets = new WrenchPresetManager();
            fx.Main.Presets.Clear();
            // Field 19 packs the minimum and maximum, 012.0 and 015.0, with further digits that
            // read back as a batch size of 7.
            fx.Main.Presets[3] = new() { ["18"] = "M8 BOLT", ["19"] = "012.0015.0020702", ["28"] = "13.5" };
            var written = new WrenchPreset { ID = 5, Name = "M10 FLANGE", PresetType = PresetType.TorqueAndAngle, MinTorque = 20, MaxTorque = 30.5,
                TargetTorque = 25, Unit = Units.NM, BatchSize = 150, IsBatched = true, DirectionAndLock = PresetDirectionAndLock.CWLockEnabled,
                MinAngle = 30, MaxAngle = 90, TargetAngle = 60, UsePresetHeadLength = true, HeadLength = 12.5 };

            var stored = (await Call<WrenchPreset>(done => presets.ReadPreset(done, 3))).Value;
            // Fields the tool never set come back as defaults: direction both with the lock
            // disabled, no head length and zero angles.
            Assert.Equal((3, "M8 BOLT", PresetType.Torque, 12.0, 15.0, 13.5, Units.NM, 7, false, PresetDirectionAndLock.BOTHLockDisabled, false, 0.0, 0, 0, 0), Fields(stored));
            await Ok(done => presets.WritePreset(done, written));
            // A written preset must read back with every field unchanged.
            Assert.Equal(Fields(written), Fields((await Call<WrenchPreset>(done => presets.ReadPreset(done, 5))).Value));
            // One preset goes above the range maximum of 250 and the other uses the in⋅oz unit.
            // Both must be refused.
            foreach (var refused in new[] { new WrenchPreset { ID = 6, Name = "TOO HIGH", MinTorque = 20, MaxTorque = 280, TargetTorque = 25, Unit = Units.NM },
                new WrenchPreset { ID = 6, Name = "INOZ", MinTorque = 20, MaxTorque = 30, TargetTorque = 25, Unit = Units.INOZ } })
                Assert.True((await Write(done => presets.WritePreset(done, refused))).HasError);
            // N⋅m allows one decimal, also where the decimal mark is a comma.
            var culture = CultureInfo.CurrentCulture;
            // The invariant culture is cloned and only its decimal separator changed, so the test
            // depends on nothing but the comma.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            // 20.25 has two decimals and is refused even when the current culture writes it with a
            // comma.
            try { Assert.True((await Write(done => presets.WritePreset(done, new WrenchPreset { ID = 6, Name = "FINE", MinTorque = 20.25, MaxTorque = 30, TargetTorque = 25, Unit = Units.NM }))).HasError); }
            finally { CultureInfo.CurrentCulture = culture; }
            // None of the refused writes reached the tool.
            Assert.False(fx.Main.Presets.ContainsKey(6));
            // The name goes to the tool as it was checked: upper-cased and trimmed.
            await Ok(done => presets.WritePreset(done, new WrenchPreset { ID = 7, Name = "m6 nut  ", MinTorque = 20, MaxTorque = 30, TargetTorque = 25, Unit = Units.NM }));
            // The stored name is the upper-cased, trimmed form.
            Assert.Equal("M6 NUT", fx.Main.Presets[7]["18"]);

            await Ok(done => presets.DeletePreset(done, 5));
            Assert.True((await Call<WrenchPreset>(done => presets.ReadPreset(done, 5))).Error.HasError);
            await Ok(presets.DeleteAllPresets);
            Assert.Empty(fx.Main.Presets);
            // Once every preset is deleted, reading one gives this exact error text.
            Assert.Equal("No Preset Availabe on this index", (await Call<WrenchPreset>(done => presets.ReadPreset(done, 3))).Error.Error);
        }

        [Fact]
        public async Task StoredResultsDownloadDecoded()
        {
            await fx.UseMain();
            fx.Main.StoredResults.Enqueue(First);
            fx.Main.StoredResults.Enqueue(Second);
            // A refused subscription is reported and frees the transfer for the next try.
            fx.Main.RefusesIndications = true;
            try { Assert.True((await Call<TorqueFasteningDetail>(Connector.FetchOfflineTorqueReport)).Error.HasError); }
            finally { fx.Main.RefusesIndications = false; }
            var records = new List<TorqueFasteningDetail>();
            var last = new TaskCompletionSource();
            // The callback runs once per record, and the loop stops at the record marked last or
            // at the first error.
            Connector.FetchOfflineTorqueReport((record, error) =>
            {
                records.Add(record);
                if (error.HasError || record.IsLastRecord)
                    last.TrySetResult();
            });
            await last.Task.WaitAsync(TimeSpan.FromSeconds(30));

            // Unit 2 decodes to N⋅m and 0 to ft⋅lb. Preset type 3 decodes to torque-and-angle and
            // 1 to angle. The final status follows the angle result here, and a negative peak
            // gives CCW. Only the second record is marked last.
            Assert.Equal(new[] { (25.5, 25.0, 300, 290, Units.NM, PresetType.TorqueAndAngle, FasteningStatus.Pass, FasteningStatus.Fail, FasteningStatus.Fail, PresetDirection.CW, false),
                (-12.25, 12.0, 45, 90, Units.FTLB, PresetType.Angle, FasteningStatus.Fail, FasteningStatus.Pass, FasteningStatus.Pass, PresetDirection.CCW, true) }.Cast<object>(),
                records.Select(Fields));
            // Downloaded records carry the preset ID without padding, so 3 comes back as "3".
            Assert.Equal(new[] { (First.Time, "3", 2, 5), (Second.Time, "63", 511, 511) }, records.Select(r => (r.CreatedDateTime, r.PresetID, r.BatchCount, r.CycleCount)));
            // After a full download, the tool reports no queued results.
            await Is<int?>(0, new WrenchSettingsReadManager().ReadOfflineQueuedTorqueCount);
        }

        [Fact]
        public async Task LiveResultsRaiseTheEventInBothPacketForms()
        {
            await fx.UseMain();
            // The handler captures the variable, and Send replaces it before each send, so every
            // send waits for its own result.
            var next = new TaskCompletionSource<TorqueFasteningDetail>();
            WrenchBluetoothConnector.LiveTorqueReportDelegate handler = (detail, error) => next.TrySetResult(detail);
            async Task<TorqueFasteningDetail> Send(SimulatedResult result, bool asciiForm)
            {
                next = new TaskCompletionSource<TorqueFasteningDetail>();
                fx.Main.SendLiveResult(result, asciiForm);
                return await next.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            Connector.LiveTorqueReportEventHandler += handler;
            try
            {
                var ascii = await Send(First, true);
                var binary = await Send(Second, false);

                // Live results are marked last. In ASCII form the preset ID keeps its padding,
                // "03", unlike the downloaded form.
                Assert.Equal((25.5, 25.0, 300, 290, Units.NM, PresetType.TorqueAndAngle, FasteningStatus.Pass, FasteningStatus.Fail, FasteningStatus.Fail, PresetDirection.CW, true), Fields(ascii));
                Assert.Equal(("03", 5, Hex(fx.Main.Address)), (ascii.PresetID, ascii.CycleCount, ascii.ActiveBluetoothDetail.Address));
                // The binary form decodes to the same values as the downloaded record and keeps
                // the full count of 511.
                Assert.Equal((-12.25, 12.0, 45, 90, Units.FTLB, PresetType.Angle, FasteningStatus.Fail, FasteningStatus.Pass, FasteningStatus.Pass, PresetDirection.CCW, true), Fields(binary));
                Assert.Equal((Second.Time, "63", 511), (binary.CreatedDateTime, binary.PresetID, binary.CycleCount));
            }
            finally { Connector.LiveTorqueReportEventHandler -= handler; }
        }
    }
}

/*
 * Runs the program's repositories, a live-result view model and the statistics calculator against
 * the stored database. Most tests save records through one repository and then read or delete them
 * through repositories built on new DatabaseContext instances, so the assertions see what reached
 * storage. The live-report test calls the Bluetooth connector's private raise method by reflection
 * on its shared Instance. The statistics test traces the mean, limits, deviation and capability
 * indices on small sets of final torques.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.ViewModels;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Models;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

namespace ToolSync.Tests;

/// <summary>The program's stored data, statistics and live reports.</summary>
public class DataJobsTests
{
    [Fact]
    public async Task WorkGroupsAndPresetsAreStoredListedUpdatedAndDeleted()
    {
        var repository = new WorkGroupRepository(new DatabaseContext());
        var group = new WorkGroup { Name = "FRAME", Presets = { new Preset { Name = "F1", Job = "FRAME", User = "ALL" }, new Preset { Name = "F2", Job = "FRAME", User = "ALL" } } };
        repository.AddOrUpdateWorkGroup(group);
        // The group is renamed but not saved again, yet the listing below expects "FRAME 2", so
        // the later preset save is expected to carry the rename into storage.
        group.Name = "FRAME 2";
        group.Presets[1].TargetTorque = 80;
        repository.AddOrUpdatePreset(group.Presets[1]);

        var listed = (await new WorkGroupRepository(new DatabaseContext()).GetAllWorkGroupsAsync()).Single(g => g.Id == group.Id);
        // Presets come back in the order they were added, F1 then F2, with the 80 set on the
        // second.
        Assert.Equal(("FRAME 2", "F1,F2", 80), (listed.Name, string.Join(",", listed.Presets.Select(p => p.Name)), listed.Presets[1].TargetTorque));
        // Lookup by name, job and user must find the same row the updated F2 was saved as.
        Assert.Equal(group.Presets[1].Id, repository.GetPresetByDetails("F2", "FRAME", "ALL")!.Id);

        // The group is deleted before its first preset; afterwards a fresh repository finds
        // neither.
        repository.DeleteWorkGroup(group);
        repository.DeletePreset(group.Presets[0]);
        var fresh = new WorkGroupRepository(new DatabaseContext());
        Assert.Null(await fresh.GetWorkGroupByIdAsync(group.Id));
        Assert.Null(fresh.GetPresetById(group.Presets[0].Id));
    }

    [Fact]
    public async Task UsersAreStoredUpdatedDeletedAndNamedByUsername()
    {
        var repository = new UserRepository(new DatabaseContext());
        // A five-digit password held as text, so its leading zero stays.
        var user = new User { Username = "OP7", Fullname = "Ada Lovelace", Password = "01234" };
        repository.AddOrUpdateUser(user);
        user.Fullname = "Ada King";
        repository.AddOrUpdateUser(user);

        Assert.Equal("Ada King", new UserRepository(new DatabaseContext()).GetFullNameByUsername("OP7"));
        Assert.Contains(await repository.GetAllUsersAsync(), u => u.Id == user.Id);
        repository.DeleteUser(user);
        Assert.Null(new UserRepository(new DatabaseContext()).GetFullNameByUsername("OP7"));

        // Validation checks the object alone, after its row is gone: "01234" passes, while four
        // digits, six digits, a letter among digits, or null each fail.
        Assert.True(Validator.TryValidateObject(user, new ValidationContext(user), null, true));
        foreach (var password in new[] { "1234", "123456", "12a45", null })
        {
            user.Password = password!;
            Assert.False(Validator.TryValidateObject(user, new ValidationContext(user), null, true), password);
        }
    }

    [Fact]
    public void LiveBleResultIsShownAndStoredAsTorqueReport()
    {
        // Live Results opened twice, with another screen between, as NavigateCommand shows them.
        var store = new NavigationStore();
        var wrench = Setup.Wrench("TG0005");
        TorqueReportsViewModel Open() => (TorqueReportsViewModel)(store.CurrentViewModel = new TorqueReportsViewModel(store, wrench));
        Open();
        store.CurrentViewModel = new ViewModelBase(wrench);
        var vm = Open();
        var detail = new TorqueFasteningDetail
        {
            CreatedDateTime = new DateTime(2024, 7, 1, 10, 0, 0), PresetID = "LIVE-7", PresetType = PresetType.TorqueThenAngle,
            TargetTorque = 50, PeakTorque = 51.5, TorqueUnit = Units.NM, TorqueResultStatus = FasteningStatus.Pass, TargetAngle = 90,
            PeakAngle = 92, AngleResultStatus = FasteningStatus.Fail, FinalResultStatus = FasteningStatus.Fail, CycleCount = 12,
            PresetDirection = PresetDirection.CCW, BatchCount = 3,
        };
        // The connector raises this for each result on the live characteristic; an errored one adds nothing.
        var raise = typeof(WrenchBluetoothConnector).GetMethod("InvokeLiveTorqueReportDelEvent", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Both raises go through the connector's shared Instance, not through the wrench given to
        // the view models.
        raise.Invoke(WrenchBluetoothConnector.Instance, new object[] { detail, new ErrorCheck() });
        raise.Invoke(WrenchBluetoothConnector.Instance, new object[] { detail, new ErrorCheck { HasError = true, Error = "read failed" } });

        Assert.Contains("Peak Torque: 51.5", vm.TorqueReport);
        var repository = new ReportRepository(new DatabaseContext());
        // Single: although Live Results was opened twice and two results were raised, only one
        // report is stored, and the errored raise adds none.
        var report = Assert.Single(repository.GetAllReports(), r => r.PresetID == "LIVE-7");
        // Enums are stored as their names, such as TorqueThenAngle, NM and CCW, and the three pass
        // flags follow the given torque, angle and final statuses: Pass, Fail, Fail.
        Assert.Equal((new DateTime(2024, 7, 1, 10, 0, 0), "TorqueThenAngle", 50.0, 51.5, "NM", true, false, false, 92.0, 12, "CCW", 3),
            (report.TimeStamp, report.Mode, report.TargetTorque, report.PeakTorque, report.TorqueUnit, report.TorquePass, report.AnglePass,
             report.FinalPass, report.PeakAngle, report.CycleCount, report.Direction, report.BatchCount));
        repository.DeleteReport(report);
        Assert.DoesNotContain(new ReportRepository(new DatabaseContext()).GetAllReports(), r => r.PresetID == "LIVE-7");
    }

    [Fact]
    public async Task ResultIsDeletedWithItsCurve()
    {
        var repository = new ResultRepository(new DatabaseContext());
        var result = new Result { SerialNumber = "TG0006", Title = "Result 1", TimeStamp = new DateTime(2024, 8, 1, 9, 0, 0), PresetName = "P", PresetJob = "J", PresetUser = "U" };
        // The result is saved with a preset matching its name, job and user; the curve rows below
        // read result.ID, so this save must set it.
        repository.AddOrUpdateResultWithPreset(result, new Preset { Name = "P", Job = "J", User = "U" });
        repository.AddOrUpdateResultGraph(new List<ResultGraph> { new() { ResultId = result.ID, TorqueNm = 50 }, new() { ResultId = result.ID, TorqueNm = 25 } });

        // As the results screen deletes one: its curve, then the result; a result already gone is no error.
        await repository.DeleteResultGraphsByResultId(result.ID);
        await repository.DeleteResult(result.ID);
        await new ResultRepository(new DatabaseContext()).DeleteResult(result.ID);

        using var db = new DatabaseContext();
        // Neither the result nor any curve row carrying its ID remains.
        Assert.False(db.Results.Any(r => r.ID == result.ID) || db.ResultGraphs.Any(g => g.ResultId == result.ID));
    }

    [Fact]
    public void StatisticsOfFinalTorquesAgainstTheSharedTarget()
    {
        // Builds results that carry only a final torque and a preset target; every other field
        // keeps its default.
        ObservableCollection<Result> Results(params (ushort Torque, int Target)[] results) =>
            new(results.Select(r => new Result { FinalTorque = r.Torque, PresetTargetTorque = r.Target }));

        // Mean 51 is 204 / 4; the limits are 50 ± 5%, that is 52.5 and 47.5, so only 54 lies
        // above, none lies below, and 1 of 4 gives 25%.
        var stats = ResultStatistics.CalculateStatistics(Results((48, 50), (50, 50), (52, 50), (54, 50)));
        Assert.Equal((4, 51.0, (ushort)48, (ushort)54, 50, 52.5, 47.5, 1, 0, 25.0), (stats.NumberOfResults, stats.MeanFinalTorque,
            stats.MinFinalTorque, stats.MaxFinalTorque, stats.TargetTorque, stats.UpperLimit, stats.LowerLimit,
            stats.ResultsAboveUpperLimit, stats.ResultsBelowLowerLimit, stats.PercentageOutOfRange));
        // Deviations from 51 are -3, -1, 1 and 3, whose squares sum to 20; dividing by the count
        // 4, not by 3, gives a variance of 5, hence √5.
        Assert.Equal(Math.Sqrt(5), stats.StandardDeviation, 12);
        // Cp measures the ±5% limits, not the observed spread, against the deviation.
        Assert.Equal(5 / (3 * Math.Sqrt(5)), stats.Cp3Sigma, 12);
        // Cpk takes the nearer limit: 52.5 − 51 = 1.5 against 51 − 47.5 = 3.5, over the same 3σ.
        Assert.Equal(1.5 / (3 * Math.Sqrt(5)), stats.Cpk3Sigma, 12);

        var flat = ResultStatistics.CalculateStatistics(Results((50, 50), (50, 50)));
        // With zero spread the deviation shows as "0" and every capability index as "Unavailable",
        // since each would divide by zero.
        Assert.Equal(("0", "Unavailable", "Unavailable", "Unavailable", "Unavailable"), (flat.StandardDeviationDisplay,
            flat.Cp3SigmaDisplay, flat.Cpk3SigmaDisplay, flat.Cp6SigmaDisplay, flat.Cpk6SigmaDisplay));

        // Without one shared target both limits are 0, so every result counts as out of range.
        var mixed = ResultStatistics.CalculateStatistics(Results((50, 50), (60, 60)));
        // The shared target becomes null rather than either 50 or 60.
        Assert.Equal(((int?)null, 0.0, 0.0, 100.0), (mixed.TargetTorque, mixed.UpperLimit, mixed.LowerLimit, mixed.PercentageOutOfRange));
    }
}

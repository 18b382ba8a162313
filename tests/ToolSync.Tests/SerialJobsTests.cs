/*
 * Drives the program's view models against a simulated USB-serial wrench from Setup.Wrench, in the
 * order its screens use. Commands go out through SendData, and the reply text gathers in the view
 * model's ReceivedData. The view model's parsers turn that text into tools, results, curves and
 * presets, which the repositories then save. ReceivedData is cleared before each exchange so a
 * parser sees only that reply. Tool facts such as SerialNumber are static on ViewModelBase and
 * shared by every test, so a test that depends on them first loads them from its own wrench.
 */
using Microsoft.EntityFrameworkCore;
using SerialWrench;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Stores;
using ToolSync.ViewModels;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;

namespace ToolSync.Tests;

/// <summary>The program's exchanges with a wrench on the USB serial link, as its screens run them.</summary>
public class SerialJobsTests
{
    [Fact]
    public async Task UsbConnectFillsToolFactsFromFactoryData()
    {
        var wrench = Setup.Wrench("TG0001");
        // Two stored results on the wrench, so the count read below is 2.
        wrench.Results.AddRange(new[] { new WrenchResult(), new WrenchResult() });
        var vm = new ViewModelBase(wrench);

        // Called in the connect order: unlock, then tool details, then result count.
        await vm.UnlockToolAsync();
        await vm.GetToolDetailsAsync();
        await vm.GetResultCountAsync();

        // All six values are read from static properties of ViewModelBase, not from vm.
        Assert.Equal(("TG0001", true, "1.4.2", "2.0.1", 200, 2), (ViewModelBase.SerialNumber, ViewModelBase.IsAdvanced,
            ViewModelBase.DisplayVersion, ViewModelBase.MotorVersion, ViewModelBase.Capacity, ViewModelBase.ResultCount));
        // A Standard tool reads as not Advanced, which makes the landing screen disconnect it.
        wrench.Factory[3] = "Type: S";
        // Reading the details again picks up the changed factory line.
        await vm.GetToolDetailsAsync();
        Assert.False(ViewModelBase.IsAdvanced);
    }

    [Fact]
    public void ReadToolIsParsedAndStoredOncePerSerial()
    {
        var wrench = Setup.Wrench("TG0002");
        var vm = new ViewModelBase(wrench);
        Tool Read()
        {
            // Cleared so ParseToolInformation sees only the two replies below, the factory data
            // and then the calibration interval.
            vm.ReceivedData = "";
            wrench.SendData("RS:FACTORY");
            wrench.SendData("SC:CINT");
            var read = vm.ParseToolInformation(vm.ReceivedData);
            // Saved on each read, so the second read below must update the same row rather than
            // add one.
            new ToolRepository(new DatabaseContext()).AddOrUpdateTool(read);
            return read;
        }

        var tool = Read();
        Assert.Equal(("DTW-200", "Advanced", "TG42", "1.4.2", "ft⋅lb", 147, "Bluetooth Low Energy", new DateTime(2024, 3, 15), 12),
            (tool.PartNumber, tool.Type, tool.BluetoothName, tool.DisplayFirmwareVersion, tool.Units, tool.Capacity, tool.CommsType,
             tool.CalibrationDate, tool.CalibrationInterval));

        // Renames the tool and sets its calibration interval to 24 before reading it again.
        wrench.SendData("SC:TN:LINE3");
        wrench.SendData("SC:CINT:24");
        Read();
        using var db = new DatabaseContext();
        // Single: the two saves for TG0002 left one row, holding the newer name and interval.
        var stored = Assert.Single(db.Tools.Where(t => t.SerialNumber == "TG0002"));
        Assert.Equal(("LINE3", 24), (stored.BluetoothName, stored.CalibrationInterval));
    }

    [Fact]
    public async Task DownloadedResultIsStoredWithItsPresetAndCurveOnce()
    {
        var wrench = Setup.Wrench("TG0003");
        var vm = new ViewModelBase(wrench);
        // Loads the tool facts first, so ViewModelBase.SerialNumber is TG0003 when the curve rows
        // are tagged below, not a serial left by another test.
        await vm.GetToolDetailsAsync();
        // The preset travels inside the result as its USB preset record.
        string preset = vm.ConvertPreset(new Preset { PresetNumber = 1, Name = "WHEEL", Job = "AXLE", User = "OP1", Mode = "Torque", TorqueUnits = "N⋅m", AngleUnits = "Degrees", TargetTorque = 50 });
        wrench.Results.Add(new WrenchResult
        {
            Time = new DateTime(2024, 5, 6, 7, 8, 9), TorquePass = true, Direction = 1, Torque = 51, Angle = 30, BatchCount = 2, Preset = preset,
            Curve = { new double[] { 1, 0, 0, 50, 0, 30, 31, 32 }, new double[] { 1, 1, 0, 25.5, 10, 30, 31, 32 } },
        });
        var repository = new ResultRepository(new DatabaseContext());
        // As the tool results screen saves one: result first, then its curve linked to the stored row.
        Result Download()
        {
            vm.ReceivedData = "";
            wrench.SendData("RS:RESULT:0");
            var downloaded = vm.ParseResults(vm.ReceivedData);
            // The parsed Preset object is dropped before saving, yet the stored row is still
            // expected below to link to a preset named WHEEL.
            downloaded.Preset = null;
            repository.AddOrUpdateResult(downloaded);
            return downloaded;
        }

        var result = Download();
        vm.ReceivedData = "";
        wrench.SendData("RS:GRAPH:0");
        var graphs = vm.ParseGraphs(vm.ReceivedData);
        // Each curve row is tied to the saved result by ID and by navigation, and it takes the
        // tool's serial and the result's title.
        graphs.ForEach(g => { g.SerialNumber = ViewModelBase.SerialNumber; g.Title = result.Title; g.ResultId = result.ID; g.Result = result; });
        repository.AddOrUpdateResultGraph(graphs);

        // Downloading the same result again saves nothing new: its ID stays 0, and TG0003 still
        // has a single row.
        Assert.Equal(0, Download().ID);
        using var db = new DatabaseContext();
        var stored = Assert.Single(db.Results.Include(r => r.Preset).Where(r => r.SerialNumber == "TG0003"));
        Assert.Equal(("Result 1", new DateTime(2024, 5, 6, 7, 8, 9), true, false, "CCW", 51, 30, 2, "WHEEL", "AXLE", 50),
            (stored.Title, stored.TimeStamp, stored.TorquePass, stored.AnglePass, stored.Direction, (int)stored.FinalTorque,
             (int)stored.FinalAngle, (int)stored.BatchCount, stored.Preset.Name, stored.PresetJob, stored.PresetTargetTorque));
        // The two curve samples become rows with torque 50 and 25.5, at elapsed times 0 and 50.
        Assert.Equal(new[] { (50.0, 0), (25.5, 50) }, db.ResultGraphs.Where(g => g.ResultId == stored.ID).Select(g => ValueTuple.Create(g.TorqueNm, g.ElapsedTime)));
    }

    [Fact]
    public void PresetSentToToolSlotReadsBackAndMapsToLibraryPreset()
    {
        var wrench = Setup.Wrench("TG0004");
        var vm = new ViewModelBase(wrench);
        var preset = new Preset
        {
            PresetNumber = 3, Name = "BOLT M8", Job = "LINE 2", User = "OP1", Mode = "Torque then Angle", TorqueUnits = "ft⋅lbs",
            AngleUnits = "Degrees", TorqueTolerance = 5, AngleTolerance = 3, SnugTorque = 20, MinTorque = 95, TargetTorque = 100,
            MaxTorque = 105, SnugTorqueNm = 27, MinTorqueNm = 128, TargetTorqueNm = 135, MaxTorqueNm = 142, Speed = 80,
            Direction = "CCW", RelaxMode = 1, SafeToStart = 1, NextPreset = 4, MinSnug = 19, MaxSnug = 21, MinSnugNM = 26,
            MaxSnugNM = 28, Count = 6, MinAngle = 357, TargetAngle = 360, MaxAngle = 363, MinAngleDeg = 42, TargetAngleDeg = 45,
            MaxAngleDeg = 48,
        };
        // Joins every preset field, including LockMode left at its default, so one comparison
        // checks the whole round trip.
        string Fields(Preset p) => string.Join("|", p.PresetNumber, p.Name, p.Job, p.User, p.Mode, p.TorqueUnits, p.AngleUnits,
            p.TorqueTolerance, p.AngleTolerance, p.SnugTorque, p.MinTorque, p.TargetTorque, p.MaxTorque, p.SnugTorqueNm, p.MinTorqueNm,
            p.TargetTorqueNm, p.MaxTorqueNm, p.MinAngle, p.TargetAngle, p.MaxAngle, p.MinAngleDeg, p.TargetAngleDeg, p.MaxAngleDeg, p.Speed, p.Direction, p.LockMode, p.RelaxMode, p.SafeToStart, p.NextPreset,
            p.MinSnug, p.MaxSnug, p.MinSnugNM, p.MaxSnugNM, p.Count);

        // As the presets screen sends a job over USB: ten 20-character chunks, then read the slot back.
        string record = vm.ConvertPreset(preset);
        // With the 200-character record this sends ten chunks, indexed 00 to 09 by the "0{i}"
        // prefix.
        for (int i = 0; i < record.Length / 20; i++)
        {
            wrench.SendData($"TR:SPRESET:0{i}{record.Substring(i * 20, 20)}");
        }
        vm.ReceivedData = "";
        // Reads back slot 3, the number the preset carries.
        wrench.SendData("TR:RPRESET:3");

        Assert.Equal(200, record.Length);
        // Every field comes through ConvertPreset, the wrench and ParsePreset unchanged.
        Assert.Equal(Fields(preset), Fields(vm.ParsePreset(vm.ReceivedData)));
        var wrenchPreset = vm.ConvertPresetToWrenchPreset(preset);
        // Mapped for the library: CCW with LockMode at its default gives lock disabled, "ft⋅lbs"
        // gives FTLB, and "Torque then Angle" gives TorqueThenAngle.
        Assert.Equal((PresetDirectionAndLock.CCWLockDisabled, PresetType.TorqueThenAngle, Units.FTLB, true, "BOLT M8"),
            (wrenchPreset.DirectionAndLock, wrenchPreset.PresetType, wrenchPreset.Unit, wrenchPreset.IsBatched, wrenchPreset.Name));
        preset.LockMode = 2;
        // LockMode 2 turns the lock on and keeps the CCW direction.
        Assert.Equal(PresetDirectionAndLock.CCWLockEnabled, vm.ConvertPresetToWrenchPreset(preset).DirectionAndLock);
        // kgf⋅m reads back under the label the preset screens match on, and goes to the library as kgf⋅m.
        preset.TorqueUnits = "kgf⋅m";
        // The record is wrapped in the wrench's reply framing, a "Preset 3" line before it and
        // "OK" after, each ended with CR LF, so ParsePreset can be fed without the wrench.
        Assert.Equal("kgf⋅m", vm.ParsePreset($"Preset 3\r\n{vm.ConvertPreset(preset)}\r\nOK\r\n").TorqueUnits);
        Assert.Equal(Units.KGM, vm.ConvertPresetToWrenchPreset(preset).Unit);
    }

    [Fact]
    public void UsersScreenShowsEveryUserOnTheTool()
    {
        var wrench = Setup.Wrench("TG0006");
        for (int i = 0; i < 10; i++)
        {
            // Ten users, OP0 to OP9, each with a five-digit code from 00000 to 00009, at indices 0
            // to 9.
            wrench.SendData($"SC:USERS:{i},OP{i},0000{i}");
        }

        // The screen reads the tool's user list as it opens; the stand-in answers at once.
        var vm = new UsersViewModel(new NavigationStore(), wrench);

        // The tool ends its lines with CR LF; only LF is the newline the program splits on here.
        Assert.Equal("Users on Tool: OP0 OP1 OP2 OP3 OP4 OP5 OP6 OP7 OP8 OP9 ", vm.UsersOnTool.Replace("\r", ""));
    }
}

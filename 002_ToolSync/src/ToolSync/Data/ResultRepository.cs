/*
 * Stores measurement results and their curve rows in the shared context, linking each result to a
 * preset found by name, job and user, or created first. A result whose time stamp and serial
 * number are already stored is skipped. Curve rows are attached only to results already in the
 * database, so results must be saved before their graphs. Changes are written at once through
 * Save.
 */
using Microsoft.EntityFrameworkCore;
using ToolSync.Models;

namespace ToolSync.Data;

public class ResultRepository
{
    private readonly DatabaseContext _context;
    /// <summary>
    /// Built on the same context, so presets it adds are seen by the lookups here and saved by the
    /// same SaveChanges.
    /// </summary>
    private WorkGroupRepository _workGroupRepository;

    public ResultRepository(DatabaseContext context)
    {
        _context = context;
        _workGroupRepository = new WorkGroupRepository(context);
    }

    public void AddOrUpdateResultWithPreset(Result result, Preset preset)
    {
        // Check if the preset exists using its details
        var existingPreset = _context.Presets
            .FirstOrDefault(p => p.Name == preset.Name && p.Job == preset.Job && p.User == preset.User);

        // Because matching ignores Id, a preset is reused whenever name, job and user agree; a new
        // one is saved before its Id is copied to the result.
        if (existingPreset == null)
        {
            // Preset doesn't exist, add it using the preset method first
            _workGroupRepository.AddOrUpdatePreset(preset);
            // Save the changes before adding the result
            _context.SaveChanges();

            // Assign the preset's ID to the result
            result.PresetId = preset.Id;
        }
        else
        {
            // Preset already exists, assign its ID to the result
            result.PresetId = existingPreset.Id;
        }

        // Add result
        AddOrUpdateResult(result);
        Save();
    }

    public void AddOrUpdateResult(Result result)
    {
        var existingResult = _context.Results.FirstOrDefault(r => r.TimeStamp == result.TimeStamp && r.SerialNumber == result.SerialNumber);
        // The earlier row with the same time stamp and serial number wins; the new result is
        // dropped, not merged.
        if (existingResult != null)
        {
            return;
        }

        _context.Results.Add(result);

        Save();
    }

    public void AddOrUpdateResultGraph(List<ResultGraph> resultGraph)
    {
        foreach (var graph in resultGraph)
        {
            graph.Result = _context.Results.Find(graph.ResultId);
            if (graph.Result == null)
            {
                // Leaves the loop at the first graph with no stored result; graphs before it are
                // added to the context but not saved here.
                return;
            }
            graph.Result.Preset = _context.Presets.Find(graph.Result.PresetId);
            _context.ResultGraphs.Add(graph);
        }
        
        Save();
    }

    public async Task<List<Result>> GetAllResultsAsync()
    {
        return await _context.Results.ToListAsync();
    }

    public async Task<Result?> GetResultAsync(int id)
    {
        return await _context.Results.FindAsync(id);
    }

    public async Task DeleteResult(int id)
    {
        var result = await _context.Results.FindAsync(id);
        if (result == null)
        {
            return;
        }

        _context.Results.Remove(result);

        Save();
    }

    public async Task<List<ResultGraph>> GetAllResultGraphsAsync(int resultId)
    {
        return await _context.ResultGraphs.Where(rg => rg.ResultId == resultId).ToListAsync();
    }

    public async Task<ResultGraph?> GetResultGraphAsync(int id)
    {
        return await _context.ResultGraphs.FindAsync(id);
    }

    public async Task DeleteResultGraph(int id)
    {
        var resultGraph = await _context.ResultGraphs.FindAsync(id);
        if (resultGraph == null)
        {
            return;
        }

        _context.ResultGraphs.Remove(resultGraph);

        Save();
    }

    // Delete All records with a given result ID
    public async Task DeleteResultGraphsByResultId(int resultId)
    {
        var resultGraphs = await _context.ResultGraphs.Where(rg => rg.ResultId == resultId).ToListAsync();

        _context.ResultGraphs.RemoveRange(resultGraphs);

        Save();
    }

    public void DeleteAllResultsAndGraphs()
    {
        // Removes every graph and every result, and writes both in one save.
        _context.ResultGraphs.RemoveRange(_context.ResultGraphs);
        _context.Results.RemoveRange(_context.Results);

        Save();
    }

    public void Save()
    {
        _context.SaveChanges();
    }
}

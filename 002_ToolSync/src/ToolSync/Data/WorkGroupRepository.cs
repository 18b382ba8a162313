/*
 * Keeps work groups and the presets inside them. Work groups and presets are each added or updated
 * by Id, with new values copied onto the tracked row when it exists, and saved at once. Work group
 * queries load their presets with them. Presets can also be found by Id, or by name, job and user
 * together.
 */
using Microsoft.EntityFrameworkCore;
using ToolSync.Models;

namespace ToolSync.Data;

public class WorkGroupRepository
{
    private readonly DatabaseContext _context;

    public WorkGroupRepository(DatabaseContext context)
    {
        _context = context;
    }

    // Add or update a WorkGroup
    public void AddOrUpdateWorkGroup(WorkGroup workGroup)
    {
        var existingWorkGroup = _context.WorkGroups.Find(workGroup.Id);
        if (existingWorkGroup == null)
        {
            _context.WorkGroups.Add(workGroup);
        }
        else
        {
            var entry = _context.Entry(existingWorkGroup);
            entry.CurrentValues.SetValues(workGroup);
        }

        Save();
    }

    public void AddOrUpdatePreset(Preset preset)
    {
        // Matches only by Id; a preset equal to a stored one in name, job and user but with a
        // different Id is added as a new row.
        var existingPreset = _context.Presets.Find(preset.Id);
        if (existingPreset == null)
        {
            _context.Presets.Add(preset);
        }
        else
        {
            var entry = _context.Entry(existingPreset);
            entry.CurrentValues.SetValues(preset);
        }

        Save();
    }


    public async Task<List<WorkGroup>> GetAllWorkGroupsAsync()
    {
        return await _context.WorkGroups
            .Include(wg => wg.Presets)
            .ToListAsync();
    }

    public async Task<WorkGroup?> GetWorkGroupByIdAsync(int id)
    {
        return await _context.WorkGroups
            .Include(wg => wg.Presets)
            .FirstOrDefaultAsync(wg => wg.Id == id);
    }

    public Preset? GetPresetById(int id)
    {
        return _context.Presets
            .FirstOrDefault(p => p.Id == id);
    }

    public Preset? GetPresetByDetails(string name, string job, string user)
    {
        // Returns the first preset matching all three fields, or null when none does.
        return _context.Presets
            .FirstOrDefault(p => p.Name == name && p.Job == job && p.User == user);
    }


    public void DeleteWorkGroup(WorkGroup workGroup)
    {
        _context.WorkGroups.Remove(workGroup);
        Save();
    }

    public void DeletePreset(Preset preset)
    {
        _context.Presets.Remove(preset);
        Save();
    }


    public void Save()
    {
        _context.SaveChanges();
    }
}

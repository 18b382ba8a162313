/*
 * Keeps tools keyed by serial number: a tool whose serial is already stored has its values copied
 * onto the stored row, otherwise it is inserted, and every change is saved at once.
 */
using Microsoft.EntityFrameworkCore;
using ToolSync.Models;
namespace ToolSync.Data;

public class ToolRepository
{
    private readonly DatabaseContext _context;

    public ToolRepository(DatabaseContext context)
    {
        _context = context;
    }

    public void AddOrUpdateTool(Tool tool)
    {
        var existingTool = _context.Tools.Find(tool.SerialNumber);
        if (existingTool == null)
        {
            _context.Tools.Add(tool);
        }
        else
        {
            var entry = _context.Entry(existingTool);
            // SetValues copies the incoming scalar values onto the tracked row, so only columns
            // that differ are written.
            entry.CurrentValues.SetValues(tool);
        }

        Save();
    }

    public Tool? GetToolBySerialNumber(string serialNumber)
    {
        return _context.Tools.Find(serialNumber);
    }

    public async Task<List<Tool>> GetAllToolsAsync()
    {
        return await _context.Tools.ToListAsync();
    }

    public void DeleteTool(Tool tool)
    {
        _context.Tools.Remove(tool);
        Save();
    }

    public void Save()
    {
        _context.SaveChanges();
    }
}

/*
 * Adds, deletes and lists torque reports in the shared database context, saving after each add or
 * delete.
 */
using System.Collections.ObjectModel;
using ToolSync.Models;
namespace ToolSync.Data;

public class ReportRepository
{
    private readonly DatabaseContext _context;

    public ReportRepository(DatabaseContext context)
    {
        _context = context;
    }

    public void AddReport(TorqueReport report)
    {
        _context.TorqueReports.Add(report);
        Save();
    }

    public void DeleteReport(TorqueReport report)
    {
        _context.TorqueReports.Remove(report);
        Save();
    }

    public ObservableCollection<TorqueReport> GetAllReports()
    {
        // Loads every report into a fresh collection on each call; it does not follow later
        // changes.
        return new ObservableCollection<TorqueReport>(_context.TorqueReports);
    }

    public void Save()
    {
        _context.SaveChanges();
    }
}

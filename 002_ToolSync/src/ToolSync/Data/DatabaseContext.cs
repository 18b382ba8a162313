/*
 * The EF Core context over the SQLite database file beside the program. Each view model and
 * repository opens its own context on the same file; LandingViewModel creates the schema with
 * EnsureCreated. Tools are keyed by serial number, the other entities by their generated ids.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using ToolSync.Models;

namespace ToolSync.Data;

public class DatabaseContext : DbContext
{
    public DbSet<Tool> Tools { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<WorkGroup> WorkGroups { get; set; }
    public DbSet<Preset> Presets { get; set; }
    public DbSet<Result> Results { get; set; }
    public DbSet<ResultGraph> ResultGraphs { get; set; }
    public DbSet<TorqueReport> TorqueReports { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Beside the program's assembly rather than in the working directory.
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(AppContext.BaseDirectory, "ToolSync.db")}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Tool>().HasKey(t => t.SerialNumber);
    }
}

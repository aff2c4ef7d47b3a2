/*
 * An EF Core context over a SQLite file, holding commercial breaks, their spots and the
 * transmission log. Create opens a context on the fixed file under App.AppDataPath. UpgradeSchema,
 * run on an existing database, adds any CommercialBreaks columns that an older file lacks.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using ZenvaTec.Models;

namespace ZenvaTec.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<CommercialBreak> CommercialBreaks { get; set; } = null!;

    public DbSet<CommercialSpot> CommercialSpots { get; set; } = null!;

    public DbSet<TransmissionLogEntry> TransmissionLogs { get; set; } = null!;

    // The spots of a break are linked by CommercialSpot.BreakId and go with their break.
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<CommercialBreak>().HasMany(b => b.Spots).WithOne()
            .HasForeignKey(s => s.BreakId).OnDelete(DeleteBehavior.Cascade);

    /// <summary>
    /// The database file name is fixed inside the application data folder, so every Create call
    /// uses the same file.
    /// </summary>
    public static string DatabasePath => System.IO.Path.Combine(App.AppDataPath, "zenvatec.db");

    public static AppDbContext Create()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={DatabasePath}")
            .Options;
        return new AppDbContext(options);
    }

    /// <summary>
    /// Completa las columnas nuevas en la base de una instalación anterior.
    /// </summary>
    public static void UpgradeSchema(AppDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        // Uses the context's own connection and opens it only if needed. It is not closed here.
        if (connection.State != ConnectionState.Open)
        {
            connection.Open();
        }

        var columns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(CommercialBreaks)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(1));
            }
        }

        // Skips names that already exist, so running the upgrade again changes nothing.
        void AddColumn(string name, string definition)
        {
            if (columns.Contains(name))
            {
                return;
            }
            using var cmd = connection.CreateCommand();
            // SQLite needs a default to add a NOT NULL column, and existing rows receive it. For
            // example, old breaks get RewindSeconds 2 and AfterBreak 0.
            cmd.CommandText = "ALTER TABLE CommercialBreaks ADD COLUMN " + name + " " + definition;
            cmd.ExecuteNonQuery();
        }

        AddColumn("ExtraTimes", "TEXT NOT NULL DEFAULT ''");
        AddColumn("AfterBreak", "INTEGER NOT NULL DEFAULT 0");
        AddColumn("RewindSeconds", "INTEGER NOT NULL DEFAULT 2");
    }
}

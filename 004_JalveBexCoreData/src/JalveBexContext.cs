/*
 * Entity Framework Core context over the SQLite file JalveBex.db that exposes the SelridorSettings
 * table. The first instance built in the process makes sure the database and its schema exist.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace JalveBex.Core.Data;

public sealed class JalveBexContext : DbContext
{
    public DbSet<SelridorSettings> SelridorSettings { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        using var dbConnection = new SqliteConnection("Data Source=JalveBex.db;");
        dbConnection.Open();
        _ = optionsBuilder.UseSqlite(dbConnection);
    }

    /// <summary>
    /// Static, so the schema check runs once per process rather than once per context.
    /// </summary>
    private static bool _isCreated;
    public JalveBexContext()
    {
        if (_isCreated)
            return;

        this.Database.EnsureCreated();
        _isCreated = true;
    }
}

/*
 * Entity Framework Core context over a SQLite file that exposes the stored Selridor settings; the
 * first instance in a process creates the schema.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using System.Diagnostics.CodeAnalysis;

namespace JalveBex.Core.DataModel
{
    /// <summary>
    /// SQLite context for local settings, stored in JalveBex.db in the working directory.
    /// </summary>
    public sealed class JalveBexContext : DbContext
    {
        /// <summary>
        /// Static, so the EnsureCreated check runs once per process rather than once per context.
        /// </summary>
        private static bool _isCreated;

        public JalveBexContext()
        {
            if (_isCreated)
            {
                return;
            }

            Database.EnsureCreated();
            _isCreated = true;
        }

        public DbSet<SelridorSettings> SelridorSettings { get; set; } = null!;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The relative path resolves against the process working directory, so another working
            // directory opens another file.
            using var connection = new SqliteConnection(@"Data Source=JalveBex.db;");

            connection.Open();

            optionsBuilder.UseSqlite(connection);
        }
    }
}

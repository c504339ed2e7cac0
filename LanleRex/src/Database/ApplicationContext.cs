/*
 * Opens the app's SQLite database for user data and config, with a key sent before Entity
 * Framework Core uses the connection. The constructor's EnsureCreated call runs OnConfiguring,
 * which picks the app data directory on Android or the current directory elsewhere, makes a
 * database folder and reads or creates the key in secure storage.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using LanleRex.Database.Models;
using System;

namespace LanleRex.Database
{
    public class ApplicationContext : DbContext
    {
        public DbSet<UserData> UserData { get; set; }

        public DbSet<Config> Config { get; set; }

        public ApplicationContext()
        {
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            var platform = Microsoft.Maui.Devices.DeviceInfo.Current.Platform;

            var platformDirectory = Environment.CurrentDirectory;

            if (platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                platformDirectory = FileSystem.AppDataDirectory;

            var folderPath = Path.Combine(platformDirectory, "database");

            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            var key = SecureStorage.Default.GetAsync("db_pass").GetAwaiter().GetResult();

            if (String.IsNullOrEmpty(key))
            {
                // The first run stores a fresh GUID string, so later runs reuse the same key and
                // can open the same file.
                key = Guid.NewGuid().ToString();
                SecureStorage.Default.SetAsync("db_pass", key).GetAwaiter().GetResult();
            }

            var connection = new SqliteConnection($"Data Source={Path.Combine(folderPath, "user.db")}");
            connection.Open();

            var command = connection.CreateCommand();
            // Doubling single quotes keeps the key inside one SQL string literal.
            command.CommandText = $"PRAGMA key = '{key.Replace("'", "''")}';";
            command.ExecuteNonQuery();

            // The context owns the already-opened connection and disposes it with itself.
            options.UseSqlite(connection, contextOwnsConnection: true);
        }
    }
}

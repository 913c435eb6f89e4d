/*
 * Makes and restores copies of the active company's SQLite database in its backup folder. Copies
 * are made with the SQLite online backup API and are named faktury_<type>_<timestamp>.db. After
 * each copy the folder is pruned to the newest MaxBackupCount files. Automatic copies are limited
 * to one per day. A restore validates the chosen file, first saves the current database as a copy,
 * then overwrites the live database.
 */
using System.IO;
using PrinoNex.Models;
using Microsoft.Data.Sqlite;

namespace PrinoNex.Services;

public sealed class BackupService
{
    /// <summary>
    /// Retention limit applied to every file matching faktury_*.db, whatever its type.
    /// </summary>
    private const int MaxBackupCount = 20;

    /// <summary>
    /// Both paths are read from CompanyManager on each access, so switching company redirects later
    /// backups.
    /// </summary>
    private string DatabasePath => CompanyManager.ActiveDatabasePath;
    public static string BackupFolder => CompanyManager.ActiveBackupFolder;

    public string? CreateAutomaticBackup()
    {
        Directory.CreateDirectory(BackupFolder);
        var dailyPrefix = $"faktury_auto_{DateTime.Today:yyyyMMdd}_";
        // Returns null when a file with today's automatic prefix already exists.
        if (Directory.EnumerateFiles(BackupFolder, dailyPrefix + "*.db").Any())
            return null;
        return CreateBackup("auto");
    }

    public string CreateManualBackup() => CreateBackup("reczna");

    public void RestoreBackup(string backupPath)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Nie znaleziono wybranej kopii.", backupPath);

        using (var source = new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly"))
        {
            source.Open();
            var command = source.CreateCommand();
            // quick_check returns the single value "ok" when it finds no problems.
            command.CommandText = "PRAGMA quick_check;";
            if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Wybrany plik nie jest prawidłową kopią bazy SQLite.");

            var tableCommand = source.CreateCommand();
            tableCommand.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Faktury','Pozycje');";
            // Both the Faktury and Pozycje tables must exist.
            if (Convert.ToInt32(tableCommand.ExecuteScalar()) != 2)
                throw new InvalidDataException("Wybrana baza nie zawiera wymaganych tabel faktur.");
        }

        // Saves the current database before it is overwritten; backupPath is passed so pruning
        // cannot delete the file being restored.
        CreateBackup("przed_przywroceniem", backupPath);

        using var backupSource =
            new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly");
        using var destination = new SqliteConnection($"Data Source={DatabasePath}");
        backupSource.Open();
        destination.Open();
        // Copies the backup's pages over the live database's content through the SQLite backup
        // API.
        backupSource.BackupDatabase(destination);
    }

    public DateTime? GetLastBackupDate()
    {
        if (!Directory.Exists(BackupFolder)) return null;
        // Newest creation time across all backup types, or null when the folder is empty.
        return Directory.EnumerateFiles(BackupFolder, "faktury_*.db")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTime)
            .Select(file => (DateTime?)file.CreationTime)
            .FirstOrDefault();
    }

    private string CreateBackup(string type, string? keepPath = null)
    {
        if (!File.Exists(DatabasePath))
            throw new FileNotFoundException("Nie znaleziono bazy danych aplikacji.", DatabasePath);

        Directory.CreateDirectory(BackupFolder);
        // The millisecond part keeps names distinct for copies made within the same second.
        var fileName = $"faktury_{type}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db";
        var destinationPath = Path.Combine(BackupFolder, fileName);

        using var source = new SqliteConnection($"Data Source={DatabasePath};Mode=ReadOnly");
        using var destination = new SqliteConnection($"Data Source={destinationPath}");
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);

        RemoveOldBackups(keepPath);
        return destinationPath;
    }

    private static void RemoveOldBackups(string? keepPath)
    {
        // Sorted newest first, the first 20 are kept; with 23 files the 3 oldest are removed, or 2
        // if one of them is keepPath.
        var filesToRemove = Directory.EnumerateFiles(BackupFolder, "faktury_*.db")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTimeUtc)
            .Skip(MaxBackupCount)
            .Where(file => keepPath == null || !string.Equals(file.FullName, Path.GetFullPath(keepPath), StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var file in filesToRemove)
            file.Delete();
    }
}

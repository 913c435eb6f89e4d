/*
 * Moves a company's document folder to a new location and rewrites the stored document paths in
 * the company's SQLite databases. MigrateAsync normalizes both paths and rejects nested folders.
 * It then checks that every source file can be opened, and copies and hash-verifies each file
 * through a temporary name. Next it backs up each existing database, rewrites the path roots and
 * saves the settings, undoing the rewrites in any database already changed if that stage throws.
 * Only then is the old folder deleted; if deletion fails, a marker file records the folder so
 * TryCleanupPendingFolder can retry later.
 */
using Fakturki.Data;
using PrinoNex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace PrinoNex.Services
{
    /// <summary>
    /// PreviousFolderRemoved is false only when the old folder could not be deleted, and in that
    /// case Warning carries the explanation.
    /// </summary>
    public sealed record DocumentStorageMigrationResult(int FileCount, bool PreviousFolderRemoved, string Warning = "");

    public static class DocumentStorageMigrationService
    {
        private const uint GenericRead = 0x80000000;
        private const uint OpenExisting = 3;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// Counts files recursively; returns 0 both when the folder is missing and when enumeration
        /// throws, so an unreadable folder looks empty.
        /// </summary>
        public static int CountFiles(string companyRoot)
        {
            try
            {
                return Directory.Exists(companyRoot)
                    ? Directory.EnumerateFiles(companyRoot, "*", SearchOption.AllDirectories).Count()
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The saveNewSettings callback runs after the database rewrites and inside the same try
        /// block, so if it throws, the databases are reverted too.
        /// </summary>
        public static async Task<DocumentStorageMigrationResult> MigrateAsync(
            string sourceCompanyRoot,
            string destinationCompanyRoot,
            Action saveNewSettings,
            IEnumerable<string>? databasePathsOverride = null)
        {
            var source = Normalize(sourceCompanyRoot);
            var destination = Normalize(destinationCompanyRoot);
            // After normalization, paths that differ only in case or a trailing separator count as
            // equal, so there is nothing to move and only the settings are saved.
            if (PathsEqual(source, destination))
            {
                saveNewSettings();
                return new DocumentStorageMigrationResult(0, true);
            }

            // Throws before any file is touched.
            EnsureSafeRelationship(source, destination);

            // The snapshot is reused for the lock check, the copy and the reported FileCount.
            var files = Directory.Exists(source)
                ? Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToArray()
                : [];
            if (files.Length == 0)
            {
                saveNewSettings();
                return new DocumentStorageMigrationResult(0, true);
            }

            // A single file that cannot be opened aborts the whole migration before anything is
            // copied.
            EnsureFilesAreNotLocked(files);

            // Runs on the thread pool because copying, hashing and the retry sleeps all block.
            await Task.Run(() => CopyAndVerify(source, destination, files));

            // Without an override, the candidates are faktury.db in the Production, Demo and Test
            // folders of the active company, and only those that exist are kept.
            var databasePaths = (databasePathsOverride
                ?? new[] { "Production", "Demo", "Test" }
                    .Select(environment => Path.Combine(CompanyManager.GetEnvironmentFolder(CompanyManager.ActiveCompanyFolder, environment), "faktury.db")))
                .Where(File.Exists)
                .ToArray();
            // All backups are taken before any rewrite, so a backup failure leaves every database
            // unchanged, although the files are already copied.
            foreach (var databasePath in databasePaths)
                CreateMigrationBackup(databasePath);

            // Records which databases were rewritten, so that rollback reverses only those.
            var migratedDatabases = new List<string>();
            try
            {
                foreach (var databasePath in databasePaths)
                {
                    new Database(databasePath).ReplaceDocumentPathRoot(source, destination);
                    migratedDatabases.Add(databasePath);
                }

                saveNewSettings();
            }
            catch
            {
                // Rollback swaps the roots back; its own errors are ignored so that the bare throw
                // rethrows the original exception.
                foreach (var databasePath in migratedDatabases)
                {
                    try { new Database(databasePath).ReplaceDocumentPathRoot(destination, source); } catch { }
                }
                throw;
            }

            try
            {
                // Deletion happens only once the databases and the settings point to the
                // destination.
                await Task.Run(() => DeleteDirectorySafely(source));
                return new DocumentStorageMigrationResult(files.Length, true);
            }
            catch (Exception ex)
            {
                // The result still reports success of the move, with PreviousFolderRemoved false
                // and the exception message appended to the warning.
                TryScheduleCleanup(source);
                return new DocumentStorageMigrationResult(
                    files.Length,
                    false,
                    "Dokumenty są już używane w nowej lokalizacji. Poprzedni folder jest chwilowo zablokowany i aplikacja spróbuje usunąć go automatycznie przy następnym uruchomieniu.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Any exception is swallowed and leaves the marker in place for a later attempt; a folder
        /// that fails IsSafeCompanyFolder also keeps its marker, while an already missing folder
        /// just has its marker deleted.
        /// </summary>
        public static void TryCleanupPendingFolder()
        {
            var marker = GetCleanupMarkerPath();
            try
            {
                if (!File.Exists(marker)) return;
                var pending = Normalize(File.ReadAllText(marker));
                if (!IsSafeCompanyFolder(pending)) return;
                if (Directory.Exists(pending)) DeleteDirectorySafely(pending);
                File.Delete(marker);
            }
            catch { }
        }

        /// <summary>
        /// Clears ReadOnly on each file before deleting it and ignores per-file errors; the final
        /// recursive Directory.Delete throws if anything remains, which is what MigrateAsync
        /// catches.
        /// </summary>
        private static void DeleteDirectorySafely(string directoryPath)
        {
            if (!Directory.Exists(directoryPath)) return;
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attributes = File.GetAttributes(file);
                    if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                    File.Delete(file);
                }
                catch { }
            }
            Directory.Delete(directoryPath, true);
        }

        private static void EnsureFilesAreNotLocked(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                try
                {
                    // With FileShare.Read, the open fails if another handle has the file open for
                    // writing; the stream is closed immediately.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex)
                {
                    // The original exception is kept as the inner exception.
                    throw new IOException($"Nie można przenieść dokumentów, ponieważ plik jest otwarty lub zablokowany:\n\n{file}\n\n" +
                        $"Zamknij program używający pliku i spróbuj ponownie. ({ex.Message})", ex);
                }
            }
        }

        private static void TryScheduleCleanup(string source)
        {
            // The marker holds one path, so writing it replaces any earlier pending folder.
            try { if (IsSafeCompanyFolder(source)) File.WriteAllText(GetCleanupMarkerPath(), source); } catch { }
        }

        /// <summary>
        /// The marker lives in the active company folder.
        /// </summary>
        private static string GetCleanupMarkerPath() =>
            Path.Combine(CompanyManager.ActiveCompanyFolder, "pending-document-cleanup.txt");

        private static bool IsSafeCompanyFolder(string path)
        {
            var normalized = Normalize(path);
            // For example, C:\Docs\Firma_ABC passes and C:\Docs\Other fails; the second condition
            // also rejects a bare drive root.
            return Path.GetFileName(normalized).StartsWith("Firma_", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyAndVerify(string source, string destination, IEnumerable<string> files)
        {
            // Keeps each file's relative path: with source C:\A and destination D:\B,
            // C:\A\sub\f.pdf maps to D:\B\sub\f.pdf.
            var items = files
                .Select(sourcePath => (Source: sourcePath, Destination: Path.Combine(destination, Path.GetRelativePath(source, sourcePath))))
                .ToArray();

            // All conflicts are checked before any copy, so a differing existing file stops the
            // migration with nothing written, while identical files are accepted and skipped by
            // the next loop.
            foreach (var item in items.Where(x => File.Exists(x.Destination)))
            {
                if (!FilesEqual(item.Source, item.Destination))
                    throw new IOException($"W nowej lokalizacji istnieje już inny plik „{Path.GetRelativePath(destination, item.Destination)}”. Migracja została zatrzymana, aby niczego nie nadpisać.");
            }

            foreach (var item in items.Where(x => !File.Exists(x.Destination)))
            {
                var directory = Path.GetDirectoryName(item.Destination);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // A unique temporary name means a partial copy never appears under the final name.
                var temporaryDestination = item.Destination + ".migrating-" + Guid.NewGuid().ToString("N");
                try
                {
                    using (var sourceStream = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var targetStream = new FileStream(temporaryDestination, FileMode.Create, FileAccess.Write, FileShare.None))
                        sourceStream.CopyTo(targetStream);

                    // Verification re-reads both files from disk rather than trusting the copy.
                    if (!FilesEqual(item.Source, temporaryDestination))
                        throw new IOException($"Nie udało się zweryfikować skopiowanego pliku „{Path.GetFileName(item.Source)}”.");
                    // Preserving the timestamp is best effort.
                    try { File.SetLastWriteTimeUtc(temporaryDestination, File.GetLastWriteTimeUtc(item.Source)); } catch { }
                    UnauthorizedAccessException? last = null;
                    // Only UnauthorizedAccessException is retried, up to 10 attempts with delays
                    // of 500, 1000 and so on up to 128000 ms, about 255.5 s in total. No sleep
                    // follows the tenth failure, and any other exception propagates at once.
                    for (var attempt = 0; attempt < 10; attempt++)
                    {
                        try { File.Move(temporaryDestination, item.Destination, true); last = null; break; }
                        catch (UnauthorizedAccessException ex)
                        {
                            last = ex;
                            if (attempt < 9) Thread.Sleep((int)(500 * Math.Pow(2, attempt)));
                        }
                    }
                    if (last != null) throw last;
                }
                finally
                {
                    // Removes the temporary file whenever the move did not consume it, including
                    // on failed verification.
                    if (File.Exists(temporaryDestination))
                    {
                        try { File.Delete(temporaryDestination); } catch { }
                    }
                }
            }
        }

        private static bool FilesEqual(string first, string second)
        {
            var firstInfo = new FileInfo(first);
            var secondInfo = new FileInfo(second);
            // A length mismatch returns false without hashing.
            if (firstInfo.Length != secondInfo.Length) return false;
            using var firstStream = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var secondStream = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var firstHash = SHA256.HashData(firstStream);
            var secondHash = SHA256.HashData(secondStream);
            // Compares the two 32-byte SHA-256 digests.
            return CryptographicOperations.FixedTimeEquals(firstHash, secondHash);
        }

        private static void CreateMigrationBackup(string databasePath)
        {
            var databaseFolder = Path.GetDirectoryName(databasePath) ?? throw new InvalidOperationException("Nie można ustalić folderu bazy danych.");
            var backupFolder = Path.Combine(databaseFolder, "Backups");
            Directory.CreateDirectory(backupFolder);
            // The backup goes into a Backups subfolder next to the database, named with a
            // millisecond-precision local timestamp.
            var backupPath = Path.Combine(backupFolder, $"faktury_przed_zmiana_folderu_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");
            // Opened read-only; BackupDatabase uses SQLite's online backup to copy a consistent
            // snapshot.
            using var source = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
            using var target = new SqliteConnection($"Data Source={backupPath}");
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }

        private static void EnsureSafeRelationship(string source, string destination)
        {
            // The appended separator stops C:\Firma_1 from being treated as a parent of
            // C:\Firma_10, because C:\Firma_10\ does not start with C:\Firma_1\.
            var sourcePrefix = Path.TrimEndingDirectorySeparator(source) + Path.DirectorySeparatorChar;
            var destinationPrefix = Path.TrimEndingDirectorySeparator(destination) + Path.DirectorySeparatorChar;
            if (destinationPrefix.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                sourcePrefix.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Nowy folder dokumentów nie może znajdować się wewnątrz przenoszonego folderu firmy ani odwrotnie.");
        }

        /// <summary>
        /// Trims whitespace, resolves relative paths against the current directory and drops any
        /// trailing separator except on a root.
        /// </summary>
        private static string Normalize(string path) =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

        private static bool PathsEqual(string first, string second) =>
            string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }
}

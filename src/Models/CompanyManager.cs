/*
 * Keeps a registry of company profiles, each with its own folder under the user's local
 * application data, and tracks which company and which KSeF environment (Production, Demo or Test)
 * are active. Initialize must run before any Active* path is read, because those paths are built
 * from ActiveCompany, which is unset until then. Selecting a company or environment persists the
 * choice to small text files and then calls EnsureEnvironmentStorage. That call runs a one-time,
 * marker-driven migration which archives older single-database data and creates separate
 * per-environment folders. Archived profiles are moved out of the registry into a separate folder,
 * from which they can later be listed or deleted.
 */
using System.IO;
using System.Text.Json;

namespace PrinoNex.Models
{
    public static class CompanyManager
    {
        private static readonly string AppFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fakturki");
        private static readonly string CompaniesFolder = Path.Combine(AppFolder, "Companies");
        private static readonly string RegistryPath = Path.Combine(AppFolder, "companies.json");
        private static readonly string ActiveCompanyPath = Path.Combine(AppFolder, "active-company.txt");
        private static readonly string ArchivedCompaniesFolder = Path.Combine(AppFolder, "ArchivedCompanies");
        /// <summary>
        /// Shared in-memory registry; every change to it is followed by SaveRegistry, which
        /// rewrites companies.json from this list in full.
        /// </summary>
        private static List<CompanyProfile> _companies = new();
        public static IReadOnlyList<CompanyProfile> Companies => _companies;
        public static CompanyProfile ActiveCompany { get; private set; } = null!;
        public static string ActiveEnvironment { get; private set; } = "Test";
        /// <summary>
        /// Each of these derived paths dereferences ActiveCompany, so reading any of them before
        /// Initialize or SelectCompany has set it fails.
        /// </summary>
        public static string ActiveCompanyFolder => GetCompanyFolder(ActiveCompany.Id);
        public static string ActiveSettingsPath => Path.Combine(ActiveCompanyFolder, "settings.json");
        public static string ActiveEnvironmentFolder => GetEnvironmentFolder(ActiveCompanyFolder, ActiveEnvironment);
        public static string ActiveDatabasePath => Path.Combine(ActiveEnvironmentFolder, "faktury.db");
        public static string ActiveBackupFolder => Path.Combine(ActiveEnvironmentFolder, "Backups");
        /// <summary>
        /// These two marker files sit in each company folder and record which migration steps have
        /// already run there, so each step runs only once per company.
        /// </summary>
        private const string EnvironmentMigrationMarker = "environment-storage-v1.txt";
        private const string CleanEnvironmentMigrationMarker = "environment-storage-v2.txt";

        /// <summary>
        /// The order matters. The registry is loaded first, and migration runs only when it is
        /// empty. Migration adds one profile, so the fallback to _companies[0] has an entry to use.
        /// The environment is resolved only after ActiveCompany is set, because its files live in
        /// the company folder.
        /// </summary>
        public static void Initialize()
        {
            Directory.CreateDirectory(CompaniesFolder);
            _companies = LoadRegistry();
            if (_companies.Count == 0) MigrateLegacyCompany();
            // A stored id that no longer matches any profile, or a missing file, falls back to the
            // first profile in the registry.
            var activeId = File.Exists(ActiveCompanyPath) ? File.ReadAllText(ActiveCompanyPath).Trim() : null;
            ActiveCompany = _companies.FirstOrDefault(x => x.Id == activeId) ?? _companies[0];
            Directory.CreateDirectory(ActiveCompanyFolder);
            // Rewrites the active id so that a fallback choice is remembered on the next start.
            File.WriteAllText(ActiveCompanyPath, ActiveCompany.Id);
            ActiveEnvironment = LoadActiveEnvironment();
            EnsureEnvironmentStorage();
        }

        /// <summary>
        /// A blank name becomes "Nowa firma". The new profile is given a folder at once and the
        /// registry is saved, so the profile survives a restart even if it is never selected.
        /// </summary>
        public static CompanyProfile AddCompany(string name, string nip)
        {
            var company = new CompanyProfile { Name = string.IsNullOrWhiteSpace(name) ? "Nowa firma" : name.Trim(), Nip = nip.Trim() };
            _companies.Add(company);
            Directory.CreateDirectory(GetCompanyFolder(company.Id));
            SaveRegistry();
            return company;
        }

        public static void UpdateActiveCompanyIdentity(string name, string nip)
        {
            // Identyfikator pozostaje stały, więc wystawione faktury,
            // numeracja i baza bieżącego profilu pozostają nienaruszone.
            ActiveCompany.Name = string.IsNullOrWhiteSpace(name) ? "Firma bez nazwy" : name.Trim();
            ActiveCompany.Nip = nip.Trim();
            SaveRegistry();
        }

        /// <summary>
        /// The profile is matched by Id only, but the passed instance itself becomes ActiveCompany.
        /// The environment is then reloaded from that company's own files, so each company keeps
        /// its own environment choice.
        /// </summary>
        public static void SelectCompany(CompanyProfile profile)
        {
            if (!_companies.Any(x => x.Id == profile.Id)) throw new InvalidOperationException("Wybrany profil firmy nie istnieje.");
            ActiveCompany = profile;
            Directory.CreateDirectory(ActiveCompanyFolder);
            File.WriteAllText(ActiveCompanyPath, profile.Id);
            ActiveEnvironment = LoadActiveEnvironment();
            EnsureEnvironmentStorage();
        }

        /// <summary>
        /// Persists the normalized name to the company's active-environment.txt, which
        /// LoadActiveEnvironment checks before anything else.
        /// </summary>
        public static void SelectEnvironment(string environment)
        {
            ActiveEnvironment = NormalizeEnvironment(environment);
            Directory.CreateDirectory(ActiveCompanyFolder);
            File.WriteAllText(Path.Combine(ActiveCompanyFolder, "active-environment.txt"), ActiveEnvironment);
            EnsureEnvironmentStorage();
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, and any other input, including null, maps
        /// to Test. For example, " PRODUCTION " becomes "Production" and "prod" becomes "Test".
        /// </summary>
        public static string NormalizeEnvironment(string? environment) => environment?.Trim().ToLowerInvariant() switch
        {
            "production" => "Production",
            "demo" => "Demo",
            _ => "Test"
        };

        public static string GetEnvironmentFolder(string companyFolder, string environment)
            => Path.Combine(companyFolder, "Environments", NormalizeEnvironment(environment));

        /// <summary>
        /// Precedence is active-environment.txt first, then the KsefEnvironment setting in
        /// settings.json, then a true IsProductionKsef flag, and finally Test. A non-string
        /// KsefEnvironment or a non-boolean IsProductionKsef throws inside the try, so the result
        /// is Test.
        /// </summary>
        private static string LoadActiveEnvironment()
        {
            var path = Path.Combine(ActiveCompanyFolder, "active-environment.txt");
            if (File.Exists(path)) return NormalizeEnvironment(File.ReadAllText(path));
            try
            {
                if (File.Exists(ActiveSettingsPath))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(ActiveSettingsPath));
                    if (document.RootElement.TryGetProperty("KsefEnvironment", out var environment))
                        return NormalizeEnvironment(environment.GetString());
                    if (document.RootElement.TryGetProperty("IsProductionKsef", out var legacy) && legacy.GetBoolean())
                        return "Production";
                }
            }
            catch { /* Bezpieczne domyślne, gdy ustawienia są nieczytelne */ }
            return "Test";
        }

        /// <summary>
        /// Runs the migration check for the active company, rewrites the environment file, and
        /// makes sure the active environment folder exists.
        /// </summary>
        private static void EnsureEnvironmentStorage()
        {
            EnsureEnvironmentStorageForFolder(ActiveCompanyFolder, ActiveEnvironment);
            File.WriteAllText(Path.Combine(ActiveCompanyFolder, "active-environment.txt"), ActiveEnvironment);
            Directory.CreateDirectory(ActiveEnvironmentFolder);
        }

        /// <summary>
        /// Case one is a company folder with no v1 marker, meaning older data that was never
        /// separated. It copies faktury.db, invoice-draft.json and the Backups *.db files into
        /// ArchivedEnvironments/LegacyBeforeSeparation, then writes both markers. Case two has the
        /// v1 marker but no v2 marker. It reads the environment named after "assigned to " in the
        /// v1 text and moves that environment folder into the archive. Case three, with both
        /// markers, changes nothing. In every case the three environment folders with Backups
        /// subfolders are created. The return value is the archive path from case two, or null.
        /// </summary>
        internal static string? EnsureEnvironmentStorageForFolder(string companyFolder, string activeEnvironment)
        {
            NormalizeEnvironment(activeEnvironment);
            var marker = Path.Combine(companyFolder, EnvironmentMigrationMarker);
            var cleanMarker = Path.Combine(companyFolder, CleanEnvironmentMigrationMarker);
            var archiveRoot = Path.Combine(companyFolder, "ArchivedEnvironments");
            string? mixedArchive = null;
            if (!File.Exists(marker))
            {
                // Dotychczasowy stan mógł mieszać środowiska KSeF w jednej bazie.
                // Archiwizujemy go bez przypisywania do środowiska
                // i startujemy z czystymi bazami.
                var legacyArchive = Path.Combine(archiveRoot, "LegacyBeforeSeparation");
                Directory.CreateDirectory(legacyArchive);
                // Files are copied, not moved, so the originals stay in the company folder.
                // CopyIfMissing leaves any copy already in the archive untouched.
                CopyIfMissing(Path.Combine(companyFolder, "faktury.db"), Path.Combine(legacyArchive, "faktury.db"));
                CopyIfMissing(Path.Combine(companyFolder, "invoice-draft.json"), Path.Combine(legacyArchive, "invoice-draft.json"));
                var historical = Path.Combine(companyFolder, "Backups");
                if (Directory.Exists(historical))
                {
                    var archivedBackups = Path.Combine(legacyArchive, "Backups");
                    Directory.CreateDirectory(archivedBackups);
                    foreach (var file in Directory.EnumerateFiles(historical, "*.db"))
                        CopyIfMissing(file, Path.Combine(archivedBackups, Path.GetFileName(file)));
                }
                File.WriteAllText(marker, $"Legacy database archived without assigning it to an environment on {DateTime.Now:O}.");
                // Writing the v2 marker here as well means a fresh migration never enters the
                // mixed-archive branch on a later run.
                File.WriteAllText(cleanMarker, $"Clean environment databases enabled on {DateTime.Now:O}.");
            }
            else if (!File.Exists(cleanMarker))
            {
                // Pierwszy build separacji mógł bezpiecznie przenieść mieszaną
                // bazę do skojarzonego środowiska. Od tej wersji każde świeże
                // środowisko zaczyna od zera, dlatego zanim ustawimy marker,
                // raz archiwizujemy pochodzący z poprzedniej wersji stan.
                var markerText = File.ReadAllText(marker);
                var tag = "assigned to ";
                var tagIndex = markerText.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                if (tagIndex >= 0)
                {
                    // Trace for a v1 text of "... assigned to Demo on <time>". The value is "Demo
                    // on <time>", " on " cuts it to "Demo", and the folder Environments/Demo is
                    // moved. Without " on ", the whole remainder is normalized, and anything
                    // unrecognized becomes Test.
                    var value = markerText[(tagIndex + tag.Length)..];
                    var suffix = value.IndexOf(" on ", StringComparison.OrdinalIgnoreCase);
                    var previous = NormalizeEnvironment(suffix >= 0 ? value[..suffix] : value);
                    var previousFolder = GetEnvironmentFolder(companyFolder, previous);
                    // The folder is moved only when it holds a database, so an empty environment
                    // is not archived.
                    if (Directory.Exists(previousFolder) && File.Exists(Path.Combine(previousFolder, "faktury.db")))
                    {
                        Directory.CreateDirectory(archiveRoot);
                        // Millisecond precision keeps two archives made close together from
                        // colliding on the same name.
                        mixedArchive = Path.Combine(archiveRoot, $"Mixed_{previous}_{DateTime.Now:yyyyMMdd_HHmmss_fff}");
                        Directory.Move(previousFolder, mixedArchive);
                    }
                }
                // The v2 marker is written whether or not anything was moved, so this branch runs
                // at most once.
                File.WriteAllText(cleanMarker, $"Mixed legacy environment archived at {mixedArchive ?? "<none>"} on {DateTime.Now:O}.");
            }
            var environmentsRoot = Path.Combine(companyFolder, "Environments");
            foreach (var isolatedEnvironment in new[] { "Production", "Demo", "Test" })
                Directory.CreateDirectory(Path.Combine(environmentsRoot, isolatedEnvironment, "Backups"));
            return mixedArchive;
        }

        /// <summary>
        /// At least one profile must remain, because Initialize and ActiveCompany rely on one
        /// existing.
        /// </summary>
        public static string ArchiveCompany(CompanyProfile profile)
        {
            if (_companies.Count <= 1)
                throw new InvalidOperationException("Nie można usunąć jedynego profilu firmy.");
            if (!_companies.Any(x => x.Id == profile.Id))
                throw new InvalidOperationException("Wybrany profil firmy nie istnieje.");

            // Switching to another profile first keeps the active company from pointing at a
            // folder that is about to be moved.
            if (ActiveCompany.Id == profile.Id)
                SelectCompany(_companies.First(x => x.Id != profile.Id));

            var source = GetCompanyFolder(profile.Id);
            Directory.CreateDirectory(ArchivedCompaniesFolder);
            // The timestamp has second precision and is appended to the Id. The destination is
            // returned even when there was no source folder and nothing was moved.
            var destination = Path.Combine(ArchivedCompaniesFolder, $"{profile.Id}_{DateTime.Now:yyyyMMdd_HHmmss}");
            if (Directory.Exists(source))
            {
                Directory.Move(source, destination);
                // The manifest lets GetArchivedCompanies show the name, NIP and archive time after
                // the profile has left the registry.
                File.WriteAllText(Path.Combine(destination, "archive-info.json"), JsonSerializer.Serialize(new
                {
                    profile.Name,
                    profile.Nip,
                    ArchivedAt = DateTime.Now
                }, new JsonSerializerOptions { WriteIndented = true }));
            }

            _companies.RemoveAll(x => x.Id == profile.Id);
            SaveRegistry();
            return destination;
        }

        /// <summary>
        /// Lists each folder in ArchivedCompanies, falling back to a generic name, an empty NIP and
        /// the folder's last write time when archive-info.json is missing, unreadable or lacks a
        /// field. Results are sorted with the newest first.
        /// </summary>
        public static IReadOnlyList<ArchivedCompanyInfo> GetArchivedCompanies()
        {
            if (!Directory.Exists(ArchivedCompaniesFolder)) return Array.Empty<ArchivedCompanyInfo>();
            var result = new List<ArchivedCompanyInfo>();
            foreach (var folder in Directory.EnumerateDirectories(ArchivedCompaniesFolder))
            {
                var folderName = Path.GetFileName(folder);
                var name = "Archiwalny profil";
                var nip = string.Empty;
                var archivedAt = Directory.GetLastWriteTime(folder);
                try
                {
                    var infoPath = Path.Combine(folder, "archive-info.json");
                    if (File.Exists(infoPath))
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(infoPath));
                        if (document.RootElement.TryGetProperty("Name", out var nameElement)) name = nameElement.GetString() ?? name;
                        if (document.RootElement.TryGetProperty("Nip", out var nipElement)) nip = nipElement.GetString() ?? string.Empty;
                        if (document.RootElement.TryGetProperty("ArchivedAt", out var dateElement) && dateElement.TryGetDateTime(out var parsedDate)) archivedAt = parsedDate;
                    }
                }
                catch { /* Manifest jest metadanymi; warstwa główna i tak istnieje. */ }
                result.Add(new ArchivedCompanyInfo { FolderName = folderName, CompanyName = name, Nip = nip, ArchivedAt = archivedAt });
            }
            return result.OrderByDescending(x => x.ArchivedAt).ToList();
        }

        /// <summary>
        /// Accepts only a bare folder name. For example, "..\x" fails the file-name check because
        /// GetFileName returns "x". ".." passes that check, but it resolves to the app folder,
        /// which lies outside the archive root, so the prefix test rejects it. The second test
        /// requires the target's parent to be exactly the archive root.
        /// </summary>
        public static void PermanentlyDeleteArchivedCompany(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName) || Path.GetFileName(folderName) != folderName)
                throw new InvalidOperationException("Nieprawidłowa nazwa archiwum.");

            var root = Path.GetFullPath(ArchivedCompaniesFolder).TrimEnd(Path.DirectorySeparatorChar);
            var rootWithSeparator = root + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(ArchivedCompaniesFolder, folderName));
            if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(target)?.TrimEnd(Path.DirectorySeparatorChar), rootWithSeparator.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Archiwum znajduje się poza dozwolonym katalogiem.");
            if (!Directory.Exists(target))
                throw new DirectoryNotFoundException("Nie znaleziono wybranego archiwum.");

            // Deletes the whole archived company, databases and backups included, recursively.
            Directory.Delete(target, recursive: true);
        }

        private static string GetCompanyFolder(string id) => Path.Combine(CompaniesFolder, id);

        /// <summary>
        /// A missing file or a JSON null gives an empty list, which leads Initialize to migrate.
        /// Any read or parse failure is rethrown with the registry path, and the file is not
        /// modified.
        /// </summary>
        private static List<CompanyProfile> LoadRegistry()
        {
            try { return File.Exists(RegistryPath) ? JsonSerializer.Deserialize<List<CompanyProfile>>(File.ReadAllText(RegistryPath)) ?? new List<CompanyProfile>() : new(); }
            catch (Exception ex) { throw new InvalidOperationException($"Nie można odczytać listy firm z pliku {RegistryPath}. Plik pozostał bez zmian.", ex); }
        }

        private static void SaveRegistry()
        {
            Directory.CreateDirectory(AppFolder);
            File.WriteAllText(RegistryPath, JsonSerializer.Serialize(_companies, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Builds the first profile from app-level data. The name and NIP come from
        /// appsettings.json when readable, otherwise the defaults are used. AddCompany creates and
        /// saves the profile. The old settings, database and *.db backups are then copied into the
        /// new company folder. The next EnsureEnvironmentStorage call finds no v1 marker there and
        /// archives these copies as legacy data.
        /// </summary>
        private static void MigrateLegacyCompany()
        {
            Directory.CreateDirectory(AppFolder);
            var legacySettings = Path.Combine(AppFolder, "appsettings.json");
            var legacyDb = Path.Combine(AppFolder, "faktury.db");
            var name = "Moja firma"; var nip = string.Empty;
            try
            {
                if (File.Exists(legacySettings))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(legacySettings));
                    if (document.RootElement.TryGetProperty("CompanyName", out var companyName)) name = companyName.GetString() ?? name;
                    if (document.RootElement.TryGetProperty("CompanyNip", out var companyNip)) nip = companyNip.GetString() ?? string.Empty;
                }
            }
            catch { /* Domyślny profil zostanie utworzony bez blokowania startu. */ }
            var folder = GetCompanyFolder(AddCompany(name, nip).Id);
            CopyIfMissing(legacySettings, Path.Combine(folder, "settings.json"));
            CopyIfMissing(legacyDb, Path.Combine(folder, "faktury.db"));
            var legacyBackups = Path.Combine(AppFolder, "Backups");
            if (Directory.Exists(legacyBackups))
            {
                var companyBackups = Path.Combine(folder, "Backups");
                Directory.CreateDirectory(companyBackups);
                foreach (var file in Directory.EnumerateFiles(legacyBackups, "*.db")) CopyIfMissing(file, Path.Combine(companyBackups, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Does nothing if the source is absent, and never overwrites, so it is safe to repeat on
        /// every migration pass.
        /// </summary>
        private static void CopyIfMissing(string source, string destination)
        {
            if (File.Exists(source) && !File.Exists(destination)) File.Copy(source, destination);
        }
    }

    /// <summary>
    /// Email sending settings. Password and GoogleRefreshToken are left out of JSON serialization,
    /// so only their Encrypted counterparts are persisted.
    /// </summary>
    public sealed class EmailAccountSettings
    {
        public string Provider { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string FromAddress { get; set; } = string.Empty;
        public string Login { get; set; } = string.Empty;
        public string SmtpHost { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 0 until a port is set.
        /// </summary>
        public int SmtpPort { get; set; }
        public string Security { get; set; } = "SslOnConnect";
        [System.Text.Json.Serialization.JsonIgnore] public string Password { get; set; } = string.Empty;
        public string EncryptedPassword { get; set; } = string.Empty;

        // Google korzysta z własnego bezpiecznego logowania OAuth 2.0.
        // Hasło do konta Google nigdy nie jest zapisywane przez aplikację.
        public string GoogleAccountEmail { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonIgnore] public string GoogleRefreshToken { get; set; } = string.Empty;
        public string EncryptedGoogleRefreshToken { get; set; } = string.Empty;
    }
}

/*
 * Stores and reads the invoicing data held in one SQLite file: issued invoices with their
 * positions, KSeF submission rows, invoices downloaded from KSeF and the cost entries built on
 * them, manual purchase costs, per-seller cost rules, a contractor register, a catalog, packaging
 * notes and email send history. The constructor resolves the file path, may copy the file once
 * into a backup, and then runs Initialize, which creates missing tables and adds newer columns, so
 * every other method can assume the full schema. Most public methods open their own short-lived
 * connection from the one connection string. Writes that span several tables run inside one
 * transaction. UpdateInvoice, DeleteInvoice and DeleteManualPurchaseCost refuse to touch documents
 * already in KSeF, still awaiting a KSeF status, corrected by another invoice, or tied to an
 * active warehouse document.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Fakturki.Models;
using PrinoNex.Services;

namespace Fakturki.Data
{
    /// <summary>
    /// The instance holds only the connection string, so it carries no state between calls. Every
    /// method builds and disposes its own SqliteConnection, and Reset clears the connection pools
    /// before it deletes the file.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Always "Data Source=" followed by the file path. Reset recovers the path by removing
        /// that prefix, so any extra keyword appended here would make Reset look for a file name
        /// that includes it.
        /// </summary>
        private readonly string ConnectionString = "";

        /// <summary>
        /// A null path selects CompanyManager.ActiveDatabasePath, and only then is the pre-costs
        /// backup attempted, so a caller that passes its own path never triggers a backup. The
        /// parent folder is created first because SQLite creates a missing database file but not
        /// its directory. Initialize must run last, after the backup.
        /// </summary>
        public Database(string databasePath = null)
        {
            // Computed before the ??= below, because after that line databasePath is never null
            // and the caller's choice could no longer be seen.
            var usesConfiguredDatabase = string.IsNullOrWhiteSpace(databasePath);
            databasePath ??= PrinoNex.Models.CompanyManager.ActiveDatabasePath;
            ConnectionString = "Data Source=" + databasePath;

            // GetDirectoryName returns an empty string for a bare file name, so a file in the
            // working directory skips folder creation.
            var folder = System.IO.Path.GetDirectoryName(databasePath);

            if (!string.IsNullOrEmpty(folder) &&
                !System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            // Must stay before Initialize. Initialize creates the Koszty table, and the backup
            // method only copies a file that still lacks it, so swapping the order would stop
            // every backup.
            if (usesConfiguredDatabase)
                CreateBackupBeforeCostsMigration(databasePath);

            Initialize();

        }

        /// <summary>
        /// Copies an existing database that has no Koszty table into the active company's backup
        /// folder, using SQLite's online backup through an open connection. It returns without
        /// copying when the file does not exist, because a new database has nothing to keep. It
        /// also returns when Koszty already exists. Initialize creates that table right after the
        /// constructor calls this method, so each file is backed up at most once this way.
        /// </summary>
        private static void CreateBackupBeforeCostsMigration(string databasePath)
        {
            if (!System.IO.File.Exists(databasePath))
                return;
            // This read-only connection only inspects sqlite_master. It is disposed at the end of
            // the block, before the copy opens its own connections.
            using (var source = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly"))
            {
                source.Open();
                using var command = source.CreateCommand();
                command.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Koszty';";
                // COUNT(*) returns a 64-bit integer; any value above zero means the table is
                // present, and the method ends without a backup.
                if (Convert.ToInt64(command.ExecuteScalar())>0) return;
            }
            System.IO.Directory.CreateDirectory(PrinoNex.Models.CompanyManager.ActiveBackupFolder);
            // The name carries the local time down to milliseconds (yyyyMMdd_HHmmss_fff), so two
            // backups made in the same second still get different file names unless they fall in
            // the same millisecond.
            var target=System.IO.Path.Combine(PrinoNex.Models.CompanyManager.ActiveBackupFolder,
                $"faktury_przed_modulem_kosztow_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");
            using var sourceConnection=new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly");
            using var backupConnection=new SqliteConnection("Data Source=" + target);
            sourceConnection.Open(); backupConnection.Open();
            // BackupDatabase writes the whole source database into the target connection's file
            // and creates that file. Both connections are disposed when the method returns,
            // through their using declarations.
            sourceConnection.BackupDatabase(backupConnection);
        }

        /// <summary>
        /// Deletes the database file and its -wal and -shm side files, then rebuilds an empty
        /// schema with Initialize; all data is lost and no backup is made. ClearAllPools comes
        /// first because pooled connections can keep the file open, and an open file may not be
        /// deletable. Removing the side files as well lets the recreated database start without
        /// leftover journal files.
        /// </summary>
        public void Reset()
        {
            var path =
                ConnectionString.Replace(
                    "Data Source=", "");
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            if (System.IO.File.Exists(path + "-wal")) System.IO.File.Delete(path + "-wal");
            if (System.IO.File.Exists(path + "-shm")) System.IO.File.Delete(path + "-shm");
            Initialize();
        }

        /// <summary>
        /// Selects the group of tables that Clear empties; each value maps to one fixed SQL batch
        /// inside Clear.
        /// </summary>
        public enum DataScope { Invoices, Contractors, Catalog }

        /// <summary>
        /// Empties the chosen tables in one transaction and removes their sqlite_sequence rows, so
        /// AUTOINCREMENT ids start again at 1. The Invoices scope deletes HistoriaEmail,
        /// WysylkiKsef and Pozycje before Faktury, so no deleted invoice is left referenced by
        /// those rows. Tables outside the scope are untouched. An undefined enum value throws
        /// before any statement runs, and disposing the uncommitted transaction rolls it back.
        /// </summary>
        public void Clear(DataScope scope)
        {
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText=scope switch
            {
                DataScope.Invoices=>"""
                    DELETE FROM HistoriaEmail;
                    DELETE FROM WysylkiKsef;
                    DELETE FROM Pozycje;
                    DELETE FROM Faktury;
                    DELETE FROM sqlite_sequence WHERE name IN ('HistoriaEmail','Pozycje','Faktury');
                    """,
                DataScope.Contractors=>"""
                    DELETE FROM Kontrahenci;
                    DELETE FROM sqlite_sequence WHERE name='Kontrahenci';
                    """,
                DataScope.Catalog=>"""
                    DELETE FROM KatalogPozycji;
                    DELETE FROM sqlite_sequence WHERE name='KatalogPozycji';
                    """,
                _=>throw new ArgumentOutOfRangeException(nameof(scope))
            };
            // Microsoft.Data.Sqlite runs every statement of a multi-statement CommandText in one
            // ExecuteNonQuery call, which lets each scope be a single batch inside the
            // transaction.
            cmd.ExecuteNonQuery();
            transaction.Commit();

        }

        /// <summary>
        /// Brings the schema up to date on every construction and every Reset. CREATE TABLE IF NOT
        /// EXISTS runs for each table, then ALTER TABLE steps add each column that is absent. Each
        /// schema step checks before it changes anything, so repeated runs on one file add nothing
        /// new. Some columns appear only in the Ensure calls, for example Faktury.KwotaZaplacona,
        /// Pozycje.CenaBrutto and Kontrahenci.VatStatus. Even a brand-new file therefore receives
        /// them through ALTER TABLE immediately after creation.
        /// </summary>
        private void Initialize()
        {
            using (var connection =
                new Microsoft.Data.Sqlite.SqliteConnection(
                    ConnectionString))
            {
                connection.Open();

                using (var walCommand = connection.CreateCommand())
                {
                    // journal_mode=WAL is stored in the database file and stays in force for later
                    // connections. busy_timeout and synchronous are settings of the current
                    // connection only, so here they govern just the statements of Initialize.
                    // busy_timeout makes a locked database be retried for up to 5000 ms before an
                    // error is raised.
                    walCommand.CommandText =
                        "PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000; PRAGMA synchronous = NORMAL;";
                    walCommand.ExecuteNonQuery();
                }

                var command =
                    connection.CreateCommand();

                // An existing table is left exactly as it is, whatever columns it has, which is
                // why the Ensure calls follow. Later statements depend on these constraints: the
                // UNIQUE columns FakturyKsef.KsefNumber, Koszty.FakturaKsefId and
                // RegulyKosztow.SprzedawcaNip back the ON CONFLICT and INSERT OR IGNORE statements
                // further down. WysylkiKsef uses FakturaId as its primary key, so each invoice has
                // at most one submission row.
                command.CommandText = @"
            CREATE TABLE IF NOT EXISTS Faktury (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Numer TEXT NOT NULL,
                DataWystawienia TEXT NOT NULL,
                MiejsceWystawienia TEXT,
                DataSprzedazy TEXT,
                TerminPlatnosci TEXT,
                RodzajPlatnosci TEXT,


                SprzedawcaNazwa TEXT,
                SprzedawcaNIP TEXT,
                SprzedawcaAdres TEXT,
                SprzedawcaBank TEXT,
                SprzedawcaKonto TEXT,

                NabywcaNazwa TEXT,
                NabywcaNIP TEXT,
                NabywcaAdres TEXT,

                SumaNetto REAL,
                SumaVat REAL,
                SumaBrutto REAL,
                WartoscOpakowanWydanych REAL,
                WartoscOpakowanZwroconych REAL,
                OpisOpakowan TEXT,
                RazemDoZaplaty REAL,
                NumerKSeF TEXT,
                UpoPath TEXT,
                DataAkceptacjiKSeF TEXT,
                CzyKorekta INTEGER DEFAULT 0,
                NumerFakturyKorygowanej TEXT,
                PowodKorekty TEXT,
                FakturaKorygowanaId INTEGER,
                DataWystawieniaFakturyKorygowanej TEXT,
                NumerKsefFakturyKorygowanej TEXT,
                CzyKorektaDanychNabywcy INTEGER DEFAULT 0,
                NabywcaNazwaPrzedKorekta TEXT,
                NabywcaNipPrzedKorekta TEXT,
                NabywcaAdresPrzedKorekta TEXT,
                WartoscOpakowanWydanychPrzedKorekta REAL,
                WartoscOpakowanZwroconychPrzedKorekta REAL
            );

            CREATE TABLE IF NOT EXISTS Pozycje (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaId INTEGER,
                Nazwa TEXT,
                Ilosc REAL,
                CenaNetto REAL,
                StawkaVat REAL,
                JednostkaMiary TEXT DEFAULT 'szt',
                IloscPrzedKorekta REAL,
                CenaNettoPrzedKorekta REAL,
                IloscPoKorekcie REAL,
                CenaNettoPoKorekcie REAL,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE TABLE IF NOT EXISTS FakturyKsef (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,

                KsefNumber TEXT NOT NULL UNIQUE,
                InvoiceNumber TEXT,

                IssueDate TEXT,
                InvoicingDate TEXT,

                SellerNip TEXT,
                SellerName TEXT,

                BuyerNip TEXT,
                BuyerName TEXT,

                NetAmount REAL,
                VatAmount REAL,
                GrossAmount REAL,

                Currency TEXT,
                InvoiceType TEXT,

                InvoiceHash TEXT,
                Kierunek TEXT,
                DownloadDate TEXT,
                XmlContent TEXT
            );
            CREATE TABLE IF NOT EXISTS NotyOpakowaniowe (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Numer TEXT NOT NULL UNIQUE,
                DataWystawienia TEXT NOT NULL,
                FakturaId INTEGER,
                NumerFaktury TEXT,
                WystawcaNazwa TEXT, WystawcaNip TEXT, WystawcaAdres TEXT,
                OdbiorcaNazwa TEXT, OdbiorcaNip TEXT, OdbiorcaAdres TEXT,
                Uwagi TEXT,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE TABLE IF NOT EXISTS PozycjeNotOpakowaniowych (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                NotaId INTEGER NOT NULL,
                RodzajOperacji TEXT NOT NULL,
                RodzajOpakowania TEXT NOT NULL,
                Pojemnosc TEXT,
                Ilosc REAL NOT NULL,
                KaucjaJednostkowa REAL NOT NULL,
                FOREIGN KEY(NotaId) REFERENCES NotyOpakowaniowe(Id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS Koszty (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaKsefId INTEGER NOT NULL UNIQUE,
                Kategoria TEXT NOT NULL DEFAULT 'Nieprzypisany',
                Status TEXT NOT NULL DEFAULT 'Do sprawdzenia',
                ProcentKosztu REAL NOT NULL DEFAULT 100,
                ProcentOdliczeniaVat REAL NOT NULL DEFAULT 100,
                CzyOplacony INTEGER NOT NULL DEFAULT 0,
                DataPlatnosci TEXT,
                Notatka TEXT,
                DataModyfikacji TEXT NOT NULL,
                FOREIGN KEY(FakturaKsefId) REFERENCES FakturyKsef(Id)
            );
            CREATE TABLE IF NOT EXISTS KosztPozycjeManualne (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaKsefId INTEGER NOT NULL,
                Nazwa TEXT NOT NULL,
                Ilosc REAL NOT NULL,
                Jednostka TEXT NOT NULL DEFAULT 'szt',
                CenaNetto REAL NOT NULL,
                StawkaVat REAL NOT NULL,
                Sku TEXT NOT NULL DEFAULT '',
                FOREIGN KEY(FakturaKsefId) REFERENCES FakturyKsef(Id)
            );
            CREATE TABLE IF NOT EXISTS RegulyKosztow (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SprzedawcaNip TEXT NOT NULL UNIQUE,
                SprzedawcaNazwa TEXT NOT NULL DEFAULT '',
                Kategoria TEXT NOT NULL,
                ProcentKosztu REAL NOT NULL DEFAULT 0,
                ProcentOdliczeniaVat REAL NOT NULL DEFAULT 0,
                DataModyfikacji TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS Kontrahenci (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Nazwa TEXT NOT NULL,
                NIP TEXT,
                Adres TEXT,
                Telefon TEXT,
                Email TEXT,
                OsobaKontaktowa TEXT,
                Notatka TEXT,
                DataModyfikacji TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS KatalogPozycji (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Nazwa TEXT NOT NULL,
                JednostkaMiary TEXT,
                CenaNetto REAL NOT NULL DEFAULT 0,
                StawkaVat REAL NOT NULL DEFAULT 23,
                DataModyfikacji TEXT NOT NULL,
                CzyMagazynowy INTEGER NOT NULL DEFAULT 0,
                MagazynProduktId INTEGER,
                Sku TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS HistoriaEmail (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FakturaId INTEGER NOT NULL,
                NumerFaktury TEXT NOT NULL,
                Odbiorca TEXT NOT NULL,
                Temat TEXT NOT NULL,
                SciezkaZalacznika TEXT,
                TypWiadomosci TEXT NOT NULL DEFAULT 'Faktura',
                Status TEXT NOT NULL,
                Blad TEXT,
                DataWyslania TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_HistoriaEmail_FakturaId_DataWyslania
                ON HistoriaEmail(FakturaId, DataWyslania DESC);
            CREATE TABLE IF NOT EXISTS WysylkiKsef (
                FakturaId INTEGER PRIMARY KEY,
                Status TEXT NOT NULL,
                NumerSesji TEXT,
                NumerReferencyjnyFaktury TEXT,
                HashFaktury TEXT,
                SciezkaXml TEXT,
                OstatniBlad TEXT,
                DataWyslania TEXT NOT NULL,
                DataOstatniegoSprawdzenia TEXT,
                FOREIGN KEY(FakturaId) REFERENCES Faktury(Id)
            );
            CREATE INDEX IF NOT EXISTS IX_WysylkiKsef_Status ON WysylkiKsef(Status);
            ";

                command.ExecuteNonQuery();

                // EnsureColumn works on Faktury only. A NOT NULL column is added together with a
                // DEFAULT, because SQLite rejects ADD COLUMN NOT NULL without a non-null default.
                // Existing rows take the default; for example, old invoices get KwotaZaplacona 0.
                EnsureColumn(connection, "SprzedawcaBank", "TEXT");
                EnsureColumn(connection, "SprzedawcaKonto", "TEXT");
                EnsureColumn(connection, "DataSprzedazy", "TEXT");
                EnsureColumn(connection, "TerminPlatnosci", "TEXT");
                EnsureColumn(connection, "RodzajPlatnosci", "TEXT");
                EnsureColumn(connection, "UpoPath", "TEXT");
                EnsureColumn(connection, "DataAkceptacjiKSeF", "TEXT");
                EnsureColumn(connection, "CzyKorekta", "INTEGER DEFAULT 0");
                EnsureColumn(connection, "NumerFakturyKorygowanej", "TEXT");
                EnsureColumn(connection, "PowodKorekty", "TEXT");
                EnsureColumn(connection, "FakturaKorygowanaId", "INTEGER");
                EnsureColumn(connection, "DataWystawieniaFakturyKorygowanej", "TEXT");
                EnsureColumn(connection, "NumerKsefFakturyKorygowanej", "TEXT");
                EnsureColumn(connection, "CzyKorektaDanychNabywcy", "INTEGER DEFAULT 0");
                EnsureColumn(connection, "NabywcaNazwaPrzedKorekta", "TEXT");
                EnsureColumn(connection, "NabywcaNipPrzedKorekta", "TEXT");
                EnsureColumn(connection, "NabywcaAdresPrzedKorekta", "TEXT");
                EnsureColumn(connection, "WartoscOpakowanWydanychPrzedKorekta", "REAL");
                EnsureColumn(connection, "WartoscOpakowanZwroconychPrzedKorekta", "REAL");
                EnsureColumn(connection, "KwotaZaplacona", "REAL NOT NULL DEFAULT 0");
                EnsureColumn(connection, "Uwagi", "TEXT");
                EnsureColumn(connection, "DataOstatniejWplaty", "TEXT");

                // Nowe kolumny pozycji faktury: dane korygowane + jednostka miary.
                EnsurePozycjaColumn(connection, "IloscPrzedKorekta", "REAL");
                EnsurePozycjaColumn(connection, "CenaNettoPrzedKorekta", "REAL");
                EnsurePozycjaColumn(connection, "IloscPoKorekcie", "REAL");
                EnsurePozycjaColumn(connection, "CenaNettoPoKorekcie", "REAL");
                EnsurePozycjaColumn(connection, "JednostkaMiary", "TEXT DEFAULT 'szt'");
                // Positions saved before these columns existed receive CenaBrutto 0 and TrybCeny
                // 'Netto' from the defaults, and GetFakturaById reads those values back unchanged.
                EnsurePozycjaColumn(connection, "CenaBrutto", "REAL NOT NULL DEFAULT 0");
                EnsurePozycjaColumn(connection, "TrybCeny", "TEXT NOT NULL DEFAULT 'Netto'");
                EnsurePozycjaColumn(connection, "CenaBruttoPrzedKorekta", "REAL NOT NULL DEFAULT 0");
                EnsurePozycjaColumn(connection, "CenaBruttoPoKorekcie", "REAL NOT NULL DEFAULT 0");

                // Kontrahenci-kartoteka bazy istniejących instalacji została utworzona przed
                // dodaniem pola Email. CREATE TABLE IF NOT EXISTS nie rozszerza istniejącej
                // tabeli, dlatego jednokrotnie dopisujemy brakującą kolumnę. Telefon i osobę
                // kontaktową dopisujemy tym samym mechanizmem dla bezpiecznych aktualizacji.
                EnsureTableColumn(connection, "Kontrahenci", "Telefon", "TEXT");
                // Every added Kontrahenci column must exist before GetKontrahenci or
                // SaveKontrahent runs, since both list all of them explicitly in their SQL.
                EnsureTableColumn(connection, "Kontrahenci", "Email", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "OsobaKontaktowa", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "Notatka", "TEXT");
                // Old rows get the literal 'NotChecked' as KrsRiskLevel. GetKontrahenci
                // substitutes KrsRiskLevels.NotChecked only when the stored value is NULL.
                EnsureTableColumn(connection, "Kontrahenci", "VatStatus", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "VatStatusCheckedAt", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "KrsNumber", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "KrsRiskLevel", "TEXT NOT NULL DEFAULT 'NotChecked'");
                EnsureTableColumn(connection, "Kontrahenci", "KrsRiskDetails", "TEXT");
                EnsureTableColumn(connection, "Kontrahenci", "KrsRiskCheckedAt", "TEXT");
                // XmlContent is written only by SaveKsefInvoiceXml and read by GetKsefInvoiceXml;
                // the upsert in SaveKsefInvoice never touches it.
                EnsureTableColumn(connection, "FakturyKsef", "Kierunek", "TEXT");
                EnsureTableColumn(connection, "FakturyKsef", "XmlContent", "TEXT");
                // Dopiero gdy FakturyKsef ma kolumnę Kierunek (starsze bazy jej nie mają).
                command.CommandText = @"
            UPDATE Koszty SET Status='Do klasyfikacji'
            WHERE Status='Do sprawdzenia' AND FakturaKsefId IN
                (SELECT Id FROM FakturyKsef WHERE Kierunek='KosztManualny');";
                // The update runs at every Initialize, not once. A manual cost that UpdateKoszt
                // later sets back to 'Do sprawdzenia' is therefore switched to 'Do klasyfikacji'
                // again at the next construction.
                command.ExecuteNonQuery();
                // Bazy faktur utworzone przed modułem powiadomień nie mają tej kolumny.
                EnsureTableColumn(connection, "HistoriaEmail", "TypWiadomosci", "TEXT NOT NULL DEFAULT 'Faktura'");
                // These columns store the IsWarehouseItem flag, WarehouseProductId and Sku of
                // catalog items. GetKatalogPozycji and SavePozycjaKatalogowa name them explicitly,
                // so they must exist before either runs.
                EnsureTableColumn(connection, "KatalogPozycji", "CzyMagazynowy", "INTEGER NOT NULL DEFAULT 0");
                EnsureTableColumn(connection, "KatalogPozycji", "MagazynProduktId", "INTEGER");
                EnsureTableColumn(connection, "KatalogPozycji", "Sku", "TEXT NOT NULL DEFAULT ''");
                // SaveInvoice, UpdateInvoice and GetFakturaById all name Pozycje.MagazynProduktId
                // explicitly, so this step must stay for files created before the column existed.
                EnsurePozycjaColumn(connection, "MagazynProduktId", "INTEGER");
            }
        }

        /// <summary>
        /// Appends one send attempt and writes the new row id back into history.Id through
        /// last_insert_rowid in the same batch, so the caller's object matches the stored row. Null
        /// strings are stored as empty text and a null MessageType as "Faktura". The table has no
        /// foreign key, so InvoiceId is stored as given, whether or not such an invoice exists.
        /// </summary>
        public void AddEmailHistory(EmailSendHistory history)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText=@"
                INSERT INTO HistoriaEmail
                    (FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania)
                VALUES
                    (@invoiceId, @number, @recipient, @subject, @attachment, @messageType, @status, @error, @sentAt);
                SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("@invoiceId",history.InvoiceId);
            command.Parameters.AddWithValue("@number",history.InvoiceNumber??string.Empty);
            command.Parameters.AddWithValue("@recipient",history.Recipient??string.Empty);
            command.Parameters.AddWithValue("@subject",history.Subject??string.Empty);
            command.Parameters.AddWithValue("@attachment",history.AttachmentPath??string.Empty);
            command.Parameters.AddWithValue("@messageType", history.MessageType ?? "Faktura");
            command.Parameters.AddWithValue("@status",history.Status??string.Empty);
            command.Parameters.AddWithValue("@error",history.ErrorMessage??string.Empty);
            // The round-trip "O" text is what both history readers sort by and parse back with
            // RoundtripKind. Text order equals time order only while the compared values share the
            // same kind and offset.
            command.Parameters.AddWithValue("@sentAt",history.SentAt.ToString("O",CultureInfo.InvariantCulture));
            history.Id=Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Returns the newest attempt for the invoice, or null when it has none. Rows with equal
        /// DataWyslania are ordered by the larger Id, so the later insert wins. Number, recipient,
        /// subject and status are read without NULL checks because the table declares them NOT NULL
        /// and AddEmailHistory always writes text.
        /// </summary>
        public EmailSendHistory GetLatestEmailHistory(long invoiceId)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText=@"
                SELECT Id, FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania
                FROM HistoriaEmail
                WHERE FakturaId=@invoiceId
                ORDER BY DataWyslania DESC, Id DESC
                LIMIT 1;";
            command.Parameters.AddWithValue("@invoiceId",invoiceId);
            using var reader=command.ExecuteReader();
            if(!reader.Read()) return null;
            return new EmailSendHistory
            {
                Id=reader.GetInt64(0),
                InvoiceId=reader.GetInt64(1),
                InvoiceNumber=reader.GetString(2),
                Recipient=reader.GetString(3),
                Subject=reader.GetString(4),
                AttachmentPath=reader.IsDBNull(5)?string.Empty:reader.GetString(5),
                MessageType=reader.IsDBNull(6)?"Faktura":reader.GetString(6),
                Status=reader.GetString(7),
                ErrorMessage=reader.IsDBNull(8)?string.Empty:reader.GetString(8),
                SentAt=DateTime.Parse(reader.GetString(9),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)
            };
        }

        /// <summary>
        /// Uses the same columns and mapping as GetLatestEmailHistory but returns every attempt,
        /// newest first. An invoice without history yields an empty list, never null.
        /// </summary>
        public List<EmailSendHistory> GetEmailHistory(long invoiceId)
        {
            var result=new List<EmailSendHistory>();
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText=@"
                SELECT Id, FakturaId, NumerFaktury, Odbiorca, Temat, SciezkaZalacznika, TypWiadomosci, Status, Blad, DataWyslania
                FROM HistoriaEmail
                WHERE FakturaId=@invoiceId
                ORDER BY DataWyslania DESC, Id DESC;";
            command.Parameters.AddWithValue("@invoiceId",invoiceId);
            using var reader=command.ExecuteReader();
            while(reader.Read()) result.Add(new EmailSendHistory
            {
                Id=reader.GetInt64(0),
                InvoiceId=reader.GetInt64(1),
                InvoiceNumber=reader.GetString(2),
                Recipient=reader.GetString(3),
                Subject=reader.GetString(4),
                AttachmentPath=reader.IsDBNull(5)?string.Empty:reader.GetString(5),
                MessageType=reader.IsDBNull(6)?"Faktura":reader.GetString(6),
                Status=reader.GetString(7),
                ErrorMessage=reader.IsDBNull(8)?string.Empty:reader.GetString(8),
                SentAt=DateTime.Parse(reader.GetString(9),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)
            });
            return result;
        }


        /// <summary>
        /// Upsert keyed on FakturaId, the primary key of WysylkiKsef. The first save inserts; every
        /// later save overwrites all columns, so only the latest attempt per invoice is kept. A
        /// null Status becomes "Wysyłanie", one of the three statuses treated as pending by
        /// GetPendingKsefSubmissions and the UpdateInvoice guard. A fresh submission therefore
        /// blocks editing until its status changes.
        /// </summary>
        public void SaveKsefSubmission(KsefSubmission submission)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText=@"
                INSERT INTO WysylkiKsef
                    (FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                     SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia)
                VALUES
                    (@invoiceId, @status, @sessionReference, @invoiceReference, @invoiceHash,
                     @xmlPath, @lastError, @submittedAt, @lastCheckedAt)
                ON CONFLICT(FakturaId) DO UPDATE SET
                    Status=excluded.Status,
                    NumerSesji=excluded.NumerSesji,
                    NumerReferencyjnyFaktury=excluded.NumerReferencyjnyFaktury,
                    HashFaktury=excluded.HashFaktury,
                    SciezkaXml=excluded.SciezkaXml,
                    OstatniBlad=excluded.OstatniBlad,
                    DataWyslania=excluded.DataWyslania,
                    DataOstatniegoSprawdzenia=excluded.DataOstatniegoSprawdzenia;";
            command.Parameters.AddWithValue("@invoiceId",submission.InvoiceId);
            command.Parameters.AddWithValue("@status",submission.Status??"Wysyłanie");
            command.Parameters.AddWithValue("@sessionReference",submission.SessionReference??string.Empty);
            command.Parameters.AddWithValue("@invoiceReference",submission.InvoiceReference??string.Empty);
            command.Parameters.AddWithValue("@invoiceHash",submission.InvoiceHash??string.Empty);
            command.Parameters.AddWithValue("@xmlPath",submission.XmlPath??string.Empty);
            command.Parameters.AddWithValue("@lastError",submission.LastError??string.Empty);
            command.Parameters.AddWithValue("@submittedAt",submission.SubmittedAt.ToString("O",CultureInfo.InvariantCulture));
            // A LastCheckedAt without a value is stored as NULL, which ReadKsefSubmission maps
            // back to null.
            command.Parameters.AddWithValue("@lastCheckedAt",submission.LastCheckedAt.HasValue?submission.LastCheckedAt.Value.ToString("O",CultureInfo.InvariantCulture):DBNull.Value);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when the invoice has no submission row.
        /// </summary>
        public KsefSubmission GetKsefSubmission(long invoiceId)
        {
            using var connection=new SqliteConnection(ConnectionString);
            connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText=@"
                SELECT FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                       SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia
                FROM WysylkiKsef WHERE FakturaId=@invoiceId;";
            command.Parameters.AddWithValue("@invoiceId",invoiceId);
            using var reader=command.ExecuteReader();
            return reader.Read()?ReadKsefSubmission(reader):null;
        }

        /// <summary>
        /// Returns submissions whose status is 'Wysyłanie', 'Oczekuje' or 'Do sprawdzenia', oldest
        /// DataWyslania first. Any other status, such as the 'Przyjęta' written by UpdateKsefData,
        /// removes the row from this result.
        /// </summary>
        public List<KsefSubmission> GetPendingKsefSubmissions()
        {
            var result=new List<KsefSubmission>();
            using var connection=new SqliteConnection(ConnectionString);
            connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText=@"
                SELECT FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                       SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia
                FROM WysylkiKsef
                WHERE Status IN ('Wysyłanie','Oczekuje','Do sprawdzenia')
                ORDER BY DataWyslania;";
            using var reader=command.ExecuteReader();
            while(reader.Read()) result.Add(ReadKsefSubmission(reader));
            return result;
        }

        /// <summary>
        /// Expects the exact column order of the SELECTs in GetKsefSubmission and
        /// GetPendingKsefSubmissions; changing either column list means changing the ordinals here
        /// as well. NULL text columns become empty strings. Both dates are parsed with
        /// RoundtripKind, which keeps the DateTime kind that the "O" format recorded.
        /// </summary>
        private static KsefSubmission ReadKsefSubmission(SqliteDataReader reader)=>new()
        {
            InvoiceId=reader.GetInt64(0), Status=reader.GetString(1),
            SessionReference=reader.IsDBNull(2)?string.Empty:reader.GetString(2),
            InvoiceReference=reader.IsDBNull(3)?string.Empty:reader.GetString(3),
            InvoiceHash=reader.IsDBNull(4)?string.Empty:reader.GetString(4),
            XmlPath=reader.IsDBNull(5)?string.Empty:reader.GetString(5),
            LastError=reader.IsDBNull(6)?string.Empty:reader.GetString(6),
            SubmittedAt=DateTime.Parse(reader.GetString(7),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
            LastCheckedAt=reader.IsDBNull(8)?null:DateTime.Parse(reader.GetString(8),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)
        };

        private static void EnsureTableColumn(
            SqliteConnection connection,
            string tableName,
            string columnName,
            string definition)
        {
            var checkCommand = connection.CreateCommand();
            checkCommand.CommandText =
                $"PRAGMA table_info({tableName});";

            using (var reader = checkCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    var existingColumn = reader.GetString(1);

                    if (string.Equals(
                        existingColumn,
                        columnName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }

            // The definition is appended verbatim, so it may carry NOT NULL and DEFAULT clauses,
            // e.g. "TEXT NOT NULL DEFAULT 'Faktura'" becomes the tail of the ALTER statement.
            var alterCommand = connection.CreateCommand();
            alterCommand.CommandText =
                $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};";
            alterCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Same check-then-add logic as EnsureTableColumn, fixed to the Faktury table.
        /// </summary>
        private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
        {
            var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "PRAGMA table_info(Faktury);";

            using var reader = checkCommand.ExecuteReader();

            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE Faktury ADD COLUMN {columnName} {definition};";
            alter.ExecuteNonQuery();
        }

        /// <summary>
        /// Same check-then-add logic as EnsureTableColumn, fixed to the Pozycje table.
        /// </summary>
        private static void EnsurePozycjaColumn(SqliteConnection connection, string columnName, string definition)
        {
            var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "PRAGMA table_info(Pozycje);";

            using var reader = checkCommand.ExecuteReader();

            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE Pozycje ADD COLUMN {columnName} {definition};";
            alter.ExecuteNonQuery();
        }

        /// <summary>
        /// Tells whether any invoice already uses the number, ignoring surrounding spaces on both
        /// sides and the case of ASCII letters: " fv/7 " matches a stored "FV/7". NOCASE folds only
        /// ASCII letters, so Polish letters that differ in case count as different. A null number
        /// is checked as the empty string. EXISTS yields 0 or 1, hence the comparison with 1.
        /// </summary>
        public bool InvoiceNumberExists(string invoiceNumber)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            var command =
                connection.CreateCommand();

            command.CommandText = @"
        SELECT EXISTS(
            SELECT 1
            FROM Faktury
            WHERE TRIM(Numer) = TRIM(@numer) COLLATE NOCASE
        );
        ";

            command.Parameters.AddWithValue(
                "@numer",
                invoiceNumber ?? string.Empty);

            return Convert.ToInt64(
                command.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Uses the same comparison as InvoiceNumberExists but skips the row with the given Id, so
        /// an invoice being edited does not collide with its own number. With invoiceId 0 no stored
        /// row is skipped, because AUTOINCREMENT ids start at 1.
        /// </summary>
        public bool InvoiceNumberExistsForOtherInvoice(
    string invoiceNumber,
    long invoiceId)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            var command =
                connection.CreateCommand();

            command.CommandText = @"
        SELECT EXISTS(
            SELECT 1
            FROM Faktury
            WHERE TRIM(Numer) = TRIM(@numer)
              COLLATE NOCASE
              AND Id <> @id
        );
        ";

            command.Parameters.AddWithValue(
                "@numer",
                invoiceNumber ?? string.Empty);

            command.Parameters.AddWithValue(
                "@id",
                invoiceId);

            return Convert.ToInt64(
                command.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Rewrites an existing invoice and replaces all its positions in one transaction. The
        /// UPDATE matches only when the invoice has no KSeF number and no submission in
        /// 'Wysyłanie', 'Oczekuje' or 'Do sprawdzenia'. The row count therefore doubles as the
        /// permission check: 0 rows, whether the invoice is locked or the Id is missing, throws.
        /// The undisposed transaction then rolls back and the positions stay untouched. Positions
        /// are deleted and reinserted, so their row ids change on every save.
        /// </summary>
        public void UpdateInvoice(Faktura faktura)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();
            using var transaction = connection.BeginTransaction();

            var command =
                connection.CreateCommand();
            command.Transaction = transaction;

            command.CommandText = @"
                    UPDATE Faktury SET
                        Numer=@numer, DataWystawienia=@data, MiejsceWystawienia=@miejsce,
                        DataSprzedazy=@sprzedaz, TerminPlatnosci=@termin, RodzajPlatnosci=@platnosc,
                        SprzedawcaNazwa=@sprzNazwa, SprzedawcaNIP=@sprzNip,
                        SprzedawcaAdres=@sprzAdres, SprzedawcaBank=@sprzBank, SprzedawcaKonto=@sprzKonto,
                        NabywcaNazwa=@nabNazwa, NabywcaNIP=@nabNip, NabywcaAdres=@nabAdres,
                        SumaNetto=@netto, SumaVat=@vat, SumaBrutto=@brutto,
                        WartoscOpakowanWydanych=@opakWyd, WartoscOpakowanZwroconych=@opakZwr,
                        OpisOpakowan=@opis, RazemDoZaplaty=@razem,
                        CzyKorekta=@czyKorekta, NumerFakturyKorygowanej=@numerKorygowanej,
                        PowodKorekty=@powodKorekty, FakturaKorygowanaId=@fakturaKorygowanaId,
                        DataWystawieniaFakturyKorygowanej=@dataKorygowanej,
                        NumerKsefFakturyKorygowanej=@numerKsefKorygowanej,
                        CzyKorektaDanychNabywcy=@czyDaneNabywcy,
                        NabywcaNazwaPrzedKorekta=@nazwaPrzed,
                        NabywcaNipPrzedKorekta=@nipPrzed,
                        NabywcaAdresPrzedKorekta=@adresPrzed,
                        WartoscOpakowanWydanychPrzedKorekta=@wydanePrzed,
                        WartoscOpakowanZwroconychPrzedKorekta=@zwroconePrzed,
                        Uwagi=@uwagi
                    WHERE Id=@id
                      AND (NumerKSeF IS NULL OR TRIM(NumerKSeF)='')
                      AND NOT EXISTS (
                          SELECT 1 FROM WysylkiKsef w
                          WHERE w.FakturaId=Faktury.Id
                            AND w.Status IN ('Wysyłanie','Oczekuje','Do sprawdzenia')
                      );";

            command.Parameters.AddWithValue("@id", faktura.Id);
            command.Parameters.AddWithValue("@numer", faktura.Numer ?? "");
            // Dates are stored as "yyyy-MM-dd" text, the only format ParseDate accepts when the
            // invoice is read back.
            command.Parameters.AddWithValue("@data", faktura.DataWystawienia.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@miejsce", faktura.MiejsceWystawienia ?? "");
            command.Parameters.AddWithValue("@sprzedaz", faktura.DataSprzedazy.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@termin", faktura.TerminPlatnosci.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@platnosc", faktura.RodzajPlatnosci ?? "");
            // Seller and buyer fields go through ?. and ??, so a missing party is stored as empty
            // text instead of throwing here.
            command.Parameters.AddWithValue("@sprzNazwa", faktura.Sprzedawca?.Nazwa ?? "");
            command.Parameters.AddWithValue("@sprzNip", faktura.Sprzedawca?.NIP ?? "");
            command.Parameters.AddWithValue("@sprzAdres", faktura.Sprzedawca?.Adres ?? "");
            command.Parameters.AddWithValue("@sprzBank", faktura.Sprzedawca?.Bank ?? "");
            command.Parameters.AddWithValue("@sprzKonto", faktura.Sprzedawca?.Konto ?? "");
            command.Parameters.AddWithValue("@nabNazwa", faktura.Nabywca?.Nazwa ?? "");
            command.Parameters.AddWithValue("@nabNip", faktura.Nabywca?.NIP ?? "");
            command.Parameters.AddWithValue("@nabAdres", faktura.Nabywca?.Adres ?? "");
            command.Parameters.AddWithValue("@netto", faktura.SumaNetto);
            command.Parameters.AddWithValue("@vat", faktura.SumaVat);
            command.Parameters.AddWithValue("@brutto", faktura.SumaBrutto);
            command.Parameters.AddWithValue("@opakWyd", faktura.WartoscOpakowanWydanych);
            command.Parameters.AddWithValue("@opakZwr", faktura.WartoscOpakowanZwroconych);
            command.Parameters.AddWithValue("@opis", faktura.OpisOpakowan ?? "");
            command.Parameters.AddWithValue("@razem", faktura.RazemDoZaplaty);
            command.Parameters.AddWithValue("@czyKorekta", faktura.CzyKorekta ? 1 : 0);
            command.Parameters.AddWithValue("@numerKorygowanej", faktura.NumerFakturyKorygowanej ?? "");
            command.Parameters.AddWithValue("@powodKorekty", faktura.PowodKorekty ?? "");
            // The corrected-invoice id and date, and Uwagi further down, become NULL when absent,
            // while the other text fields fall back to empty strings.
            command.Parameters.AddWithValue("@fakturaKorygowanaId", (object)faktura.FakturaKorygowanaId ?? DBNull.Value);
            command.Parameters.AddWithValue("@dataKorygowanej", (object)faktura.DataWystawieniaFakturyKorygowanej?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            command.Parameters.AddWithValue("@numerKsefKorygowanej", faktura.NumerKsefFakturyKorygowanej ?? "");
            command.Parameters.AddWithValue("@czyDaneNabywcy", faktura.CzyKorektaDanychNabywcy ? 1 : 0);
            command.Parameters.AddWithValue("@nazwaPrzed", faktura.NabywcaNazwaPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@nipPrzed", faktura.NabywcaNipPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@adresPrzed", faktura.NabywcaAdresPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@wydanePrzed", faktura.WartoscOpakowanWydanychPrzedKorekta);
            command.Parameters.AddWithValue("@zwroconePrzed", faktura.WartoscOpakowanZwroconychPrzedKorekta);
            command.Parameters.AddWithValue("@uwagi", (object)faktura.Uwagi ?? DBNull.Value);

            // Exactly one row means the Id exists and passed every condition in the WHERE clause.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Nie można edytować faktury wysłanej do KSeF ani dokumentu, którego status nadal wymaga sprawdzenia.");
            // Old positions are removed before the loop, so the stored set ends up equal to
            // faktura.Pozycje. An empty list leaves the invoice with no positions.
            using var deletePositions = connection.CreateCommand();
            deletePositions.Transaction = transaction;
            deletePositions.CommandText = "DELETE FROM Pozycje WHERE FakturaId=@id;";
            deletePositions.Parameters.AddWithValue("@id", faktura.Id);
            deletePositions.ExecuteNonQuery();
            foreach (var item in faktura.Pozycje)
            {
                using var positionCommand = connection.CreateCommand();
                positionCommand.Transaction = transaction;


                positionCommand.CommandText = @"INSERT INTO Pozycje
                        (FakturaId,Nazwa,Ilosc,CenaNetto,CenaBrutto,TrybCeny,StawkaVat,JednostkaMiary,IloscPrzedKorekta,CenaNettoPrzedKorekta,CenaBruttoPrzedKorekta,IloscPoKorekcie,CenaNettoPoKorekcie,CenaBruttoPoKorekcie,MagazynProduktId)
                        VALUES (@id,@nazwa,@ilosc,@cena,@brutto,@tryb,@vat,@jm,@ip,@cp,@cbp,@ia,@ca,@cba,@mp);";

                positionCommand.Parameters.AddWithValue("@id", faktura.Id);
                positionCommand.Parameters.AddWithValue("@nazwa", item.Nazwa ?? "");
                positionCommand.Parameters.AddWithValue("@ilosc", item.Ilosc);
                positionCommand.Parameters.AddWithValue("@cena", item.CenaNetto);
                positionCommand.Parameters.AddWithValue("@brutto", item.CenaBrutto);
                positionCommand.Parameters.AddWithValue("@tryb", item.TrybCeny);
                positionCommand.Parameters.AddWithValue("@vat", item.StawkaVat);
                positionCommand.Parameters.AddWithValue("@jm", item.JednostkaMiary ?? "szt");
                positionCommand.Parameters.AddWithValue("@ip", item.IloscPrzedKorekta);
                positionCommand.Parameters.AddWithValue("@cp", item.CenaNettoPrzedKorekta);
                positionCommand.Parameters.AddWithValue("@cbp", item.CenaBruttoPrzedKorekta);
                positionCommand.Parameters.AddWithValue("@ia", item.IloscPoKorekcie);
                positionCommand.Parameters.AddWithValue("@ca", item.CenaNettoPoKorekcie);
                positionCommand.Parameters.AddWithValue("@cba", item.CenaBruttoPoKorekcie);
                // WarehouseProductId is nullable; the cast to object lets ?? fall back to DBNull
                // for a null id.
                positionCommand.Parameters.AddWithValue("@mp", item.WarehouseProductId ?? (object)DBNull.Value);

                positionCommand.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Deletes an invoice with its positions and submission row in one transaction, after four
        /// guards that each throw InvalidOperationException. The invoice must exist, must carry no
        /// KSeF number, and must not be named as FakturaKorygowanaId by another invoice.
        /// KsefSubmissionStates.IsPending must also return false for its submission status. Rows
        /// are deleted children first, so no Pozycje or WysylkiKsef row is left pointing at a
        /// removed invoice. When a guard throws, nothing has been deleted.
        /// </summary>
        public void DeleteInvoice(long invoiceId)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();
            using var transaction = connection.BeginTransaction();

            using var invoiceCommand = connection.CreateCommand();
            invoiceCommand.Transaction = transaction;
            // One query reads the KSeF number and, through the EXISTS subquery, whether any
            // correction points at this invoice, giving 1 or 0.
            invoiceCommand.CommandText = @"
                SELECT NumerKSeF,
                    EXISTS(SELECT 1 FROM Faktury WHERE FakturaKorygowanaId=@id)
                    FROM Faktury WHERE Id=@id;";
            invoiceCommand.Parameters.AddWithValue("@id", invoiceId);
            using var reader = invoiceCommand.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("Faktura nie istnieje.");
            if (!reader.IsDBNull(0) &&
                !string.IsNullOrWhiteSpace(reader.GetString(0)))
                throw new InvalidOperationException("Nie można usunąć faktury wysłanej do KSeF.");
            if (reader.GetInt64(1) == 1)
                throw new InvalidOperationException("Nie można usunąć faktury, do której istnieje korekta.");
            // Closed here so this reader is finished before the status query and the deletes run
            // on the same connection.
            reader.Close();

            using var statusCommand = connection.CreateCommand();
            statusCommand.Transaction = transaction;
            statusCommand.CommandText=
                "SELECT Status FROM WysylkiKsef WHERE FakturaId=@id;";
            statusCommand.Parameters.AddWithValue("@id",invoiceId);
            // ExecuteScalar returns null when the invoice has no submission row, and the as-string
            // cast also turns DBNull into null, so IsPending receives null in both cases.
            if (KsefSubmissionStates.IsPending(statusCommand.ExecuteScalar() as string))
                throw new InvalidOperationException("Nie można usunąć faktury, której status w KSeF nadal wymaga sprawdzenia.");

            // Positions and the submission row go first, then the invoice itself.
            using var deletePositions = connection.CreateCommand();
            deletePositions.Transaction = transaction;
            deletePositions.CommandText = @"DELETE FROM Pozycje WHERE FakturaId=@id;";
            deletePositions.Parameters.AddWithValue("@id", invoiceId);
            deletePositions.ExecuteNonQuery();

            using var deleteSubmission = connection.CreateCommand();
            deleteSubmission.Transaction = transaction;
            deleteSubmission.CommandText=
                "DELETE FROM WysylkiKsef WHERE FakturaId=@id;";
            deleteSubmission.Parameters.AddWithValue("@id",invoiceId);
            deleteSubmission.ExecuteNonQuery();

            using var deleteInvoice = connection.CreateCommand();
            deleteInvoice.Transaction = transaction;
            deleteInvoice.CommandText = @"DELETE FROM Faktury WHERE Id=@id;";
            deleteInvoice.Parameters.AddWithValue("@id", invoiceId);
            deleteInvoice.ExecuteNonQuery();

            transaction.Commit();
        }

        /// <summary>
        /// Inserts a new invoice and its positions, then writes the new row id into faktura.Id so
        /// each position row carries it as FakturaId. numerKSeF is optional; null stores NULL,
        /// which UpdateInvoice's guard treats as not yet sent. Unlike UpdateInvoice, Sprzedawca and
        /// Nabywca are dereferenced directly, so both must be set. The transaction opened at the
        /// start is committed only after the last position insert.
        /// </summary>
        public void SaveInvoice(Faktura faktura, string numerKSeF = null)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var transaction =
                connection.BeginTransaction();

            var command =
                connection.CreateCommand();

            command.CommandText = @"
                                INSERT INTO Faktury (
                                    Numer,
                                    DataWystawienia,
                                    MiejsceWystawienia,
                                    DataSprzedazy,
                                    TerminPlatnosci,
                                    RodzajPlatnosci,

                                    SprzedawcaNazwa,
                                    SprzedawcaNIP,
                                    SprzedawcaAdres,
                                    SprzedawcaBank,
                                    SprzedawcaKonto,

                                    NabywcaNazwa,
                                    NabywcaNIP,
                                    NabywcaAdres,

                                    SumaNetto,
                                    SumaVat,
                                    SumaBrutto,
                                    WartoscOpakowanWydanych,
                                    WartoscOpakowanZwroconych,
                                    OpisOpakowan,
                                    RazemDoZaplaty,
                                    NumerKSeF,
                                    CzyKorekta,
                                    NumerFakturyKorygowanej,
                                    PowodKorekty,
                                    FakturaKorygowanaId,
                                    DataWystawieniaFakturyKorygowanej,
                                    NumerKsefFakturyKorygowanej,
                                    CzyKorektaDanychNabywcy,
                                    NabywcaNazwaPrzedKorekta,
                                    NabywcaNipPrzedKorekta,
                                    NabywcaAdresPrzedKorekta,
                                    WartoscOpakowanWydanychPrzedKorekta,
                                    WartoscOpakowanZwroconychPrzedKorekta,
                                    Uwagi
                                )
                                VALUES (
                                    @numer,
                                    @data,
                                    @miejsce,
                                    @sprzedaz,
                                    @termin,
                                    @platnosc,

                                    @sprzNazwa,
                                    @sprzNip,
                                    @sprzAdres,
                                    @sprzBank,
                                    @sprzKonto,

                                    @nabNazwa,
                                    @nabNip,
                                    @nabAdres,

                                    @netto,
                                    @vat,
                                    @brutto,
                                    @opakWyd,
                                    @opakZwr,
                                    @opis,
                                    @razem,
                                    @ksef,
                                    @czyKorekta,
                                    @numerKorygowanej,
                                    @powodKorekty,
                                    @fakturaKorygowanaId,
                                    @dataWystawieniaKorygowanej,
                                    @numerKsefKorygowanej,
                                    @czyKorektaDanychNabywcy,
                                    @nabywcaNazwaPrzed,
                                    @nabywcaNipPrzed,
                                    @nabywcaAdresPrzed,
                                    @opakWydPrzed,
                                    @opakZwrPrzed,
                                    @uwagi
                                );
                                ";

            command.Parameters.AddWithValue(
                "@numer",
                faktura.Numer);

            command.Parameters.AddWithValue(
                "@data",
                faktura.DataWystawienia
                    .ToString("yyyy-MM-dd"));

            command.Parameters.AddWithValue(
                    "@miejsce",
                faktura.MiejsceWystawienia ?? "");

            command.Parameters.AddWithValue(
                "@sprzedaz",
                faktura.DataSprzedazy
                    .ToString("yyyy-MM-dd"));

            command.Parameters.AddWithValue(
                "@termin", faktura.TerminPlatnosci.ToString("yyyy-MM-dd"));

            command.Parameters.AddWithValue(
                "@platnosc", faktura.RodzajPlatnosci ?? "");

            command.Parameters.AddWithValue(
                "@netto",
                faktura.SumaNetto);

            command.Parameters.AddWithValue(
                "@vat",
                faktura.SumaVat);

            command.Parameters.AddWithValue(
                "@brutto",
                faktura.SumaBrutto);

            command.Parameters.AddWithValue(
                "@opakWyd",
                faktura.WartoscOpakowanWydanych);

            command.Parameters.AddWithValue(
                "@opakZwr",
                faktura.WartoscOpakowanZwroconych);

            command.Parameters.AddWithValue(
                    "@opis",
                faktura.OpisOpakowan ?? "");

            command.Parameters.AddWithValue(
                "@razem",
                faktura.RazemDoZaplaty);

            command.Parameters.AddWithValue(
                "@sprzNazwa",
                faktura.Sprzedawca.Nazwa);

            command.Parameters.AddWithValue(
                "@sprzNip",
                faktura.Sprzedawca.NIP);

            command.Parameters.AddWithValue(
                "@sprzAdres",
                faktura.Sprzedawca.Adres);

            command.Parameters.AddWithValue(
                "@nabNazwa",
                faktura.Nabywca.Nazwa);

            command.Parameters.AddWithValue(
                "@nabNip",
                faktura.Nabywca.NIP);

            command.Parameters.AddWithValue(
                "@nabAdres",
                faktura.Nabywca.Adres);
            // A missing KSeF number is stored as NULL rather than empty text; UpdateInvoice and
            // DeleteInvoice treat NULL and blank alike.
            command.Parameters.AddWithValue(
                "@ksef",
                (object)numerKSeF ?? DBNull.Value);

            command.Parameters.AddWithValue("@czyKorekta", faktura.CzyKorekta ? 1 : 0);
            command.Parameters.AddWithValue("@numerKorygowanej", faktura.NumerFakturyKorygowanej ?? "");
            command.Parameters.AddWithValue("@powodKorekty", faktura.PowodKorekty ?? "");
            command.Parameters.AddWithValue("@fakturaKorygowanaId", (object)faktura.FakturaKorygowanaId ?? DBNull.Value);
            command.Parameters.AddWithValue("@dataWystawieniaKorygowanej", (object)faktura.DataWystawieniaFakturyKorygowanej?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            // A blank corrected-invoice KSeF number is stored as NULL here, whereas UpdateInvoice
            // stores it as an empty string; both read back as "" in GetFakturaById.
            command.Parameters.AddWithValue(
                "@numerKsefKorygowanej",
                string.IsNullOrWhiteSpace(faktura.NumerKsefFakturyKorygowanej) ? DBNull.Value : faktura.NumerKsefFakturyKorygowanej);
            command.Parameters.AddWithValue("@czyKorektaDanychNabywcy", faktura.CzyKorektaDanychNabywcy ? 1 : 0);
            command.Parameters.AddWithValue("@nabywcaNazwaPrzed", faktura.NabywcaNazwaPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@nabywcaNipPrzed", faktura.NabywcaNipPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@nabywcaAdresPrzed", faktura.NabywcaAdresPrzedKorekta ?? "");
            command.Parameters.AddWithValue("@opakWydPrzed", faktura.WartoscOpakowanWydanychPrzedKorekta);
            command.Parameters.AddWithValue("@opakZwrPrzed", faktura.WartoscOpakowanZwroconychPrzedKorekta);
            command.Parameters.AddWithValue("@uwagi", (object)faktura.Uwagi ?? DBNull.Value);

            command.Parameters.AddWithValue(
                "@sprzBank",
                faktura.Sprzedawca.Bank ?? "");

            command.Parameters.AddWithValue(
                "@sprzKonto",
                faktura.Sprzedawca.Konto ?? "");

            command.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // right after the invoice insert to return that invoice's id.
            var lastIdCommand = connection.CreateCommand();

            lastIdCommand.CommandText =
                "SELECT last_insert_rowid();";

            faktura.Id =
                Convert.ToInt64(
                    lastIdCommand.ExecuteScalar());

            // Each position gets the fresh faktura.Id. A null unit falls back to "szt", as in
            // UpdateInvoice.
            foreach (var pozycja in faktura.Pozycje)
            {
                var cmdPozycja =
                    connection.CreateCommand();

                cmdPozycja.CommandText =
                    @"
                    INSERT INTO Pozycje (FakturaId, Nazwa, Ilosc, CenaNetto, CenaBrutto, TrybCeny, StawkaVat, JednostkaMiary,
                        IloscPrzedKorekta, CenaNettoPrzedKorekta, CenaBruttoPrzedKorekta, IloscPoKorekcie, CenaNettoPoKorekcie, CenaBruttoPoKorekcie, MagazynProduktId)
                    VALUES (@fid, @nazwa, @ilosc, @cena, @brutto, @tryb, @vat, @jm,
                        @iloscPrzed, @cenaPrzed, @bruttoPrzed, @iloscPo, @cenaPo, @bruttoPo, @mp);
                    ";

                cmdPozycja.Parameters.AddWithValue(
                    "@fid",
                    faktura.Id);

                cmdPozycja.Parameters.AddWithValue(
                    "@nazwa",
                    pozycja.Nazwa);

                cmdPozycja.Parameters.AddWithValue(
                    "@ilosc",
                    pozycja.Ilosc);

                cmdPozycja.Parameters.AddWithValue(
                    "@cena",
                    pozycja.CenaNetto);

                cmdPozycja.Parameters.AddWithValue(
                    "@brutto",
                    pozycja.CenaBrutto);

                cmdPozycja.Parameters.AddWithValue(
                    "@tryb",
                    pozycja.TrybCeny);

                cmdPozycja.Parameters.AddWithValue(
                    "@vat",
                    pozycja.StawkaVat);

                cmdPozycja.Parameters.AddWithValue(
                    "@jm",
                    pozycja.JednostkaMiary ?? "szt");

                cmdPozycja.Parameters.AddWithValue(
                    "@iloscPrzed",
                    pozycja.IloscPrzedKorekta);

                cmdPozycja.Parameters.AddWithValue(
                    "@cenaPrzed",
                    pozycja.CenaNettoPrzedKorekta);

                cmdPozycja.Parameters.AddWithValue(
                    "@bruttoPrzed",
                    pozycja.CenaBruttoPrzedKorekta);

                cmdPozycja.Parameters.AddWithValue(
                    "@iloscPo",
                    pozycja.IloscPoKorekcie);

                cmdPozycja.Parameters.AddWithValue(
                    "@cenaPo",
                    pozycja.CenaNettoPoKorekcie);

                cmdPozycja.Parameters.AddWithValue(
                    "@bruttoPo",
                    pozycja.CenaBruttoPoKorekcie);
                cmdPozycja.Parameters.AddWithValue(
                    "@mp",
                    pozycja.WarehouseProductId ?? (object)DBNull.Value);

                cmdPozycja.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Builds the invoice list, newest id first, joining each invoice to its optional
        /// submission row. An invoice never submitted gets empty status fields and a null
        /// KsefLastCheckedAt. The unqualified columns resolve to Faktury only because WysylkiKsef
        /// has none of those names; adding such a column there would make them ambiguous.
        /// </summary>
        public List<FakturaListaItem> GetFaktury()
        {
            var faktury =
                new List<FakturaListaItem>();

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            var command =
                connection.CreateCommand();

            command.CommandText = @"
                SELECT
                    Id,
                    Numer,
                    DataWystawienia,
                    RazemDoZaplaty,
                    NabywcaNazwa,
                    NumerKSeF,
                    UpoPath,
                    DataAkceptacjiKSeF,
                    CzyKorekta,
                    NumerFakturyKorygowanej,
                    PowodKorekty,
                    FakturaKorygowanaId,
                    TerminPlatnosci,
                    KwotaZaplacona,
                    DataOstatniejWplaty,
                    s.Status,
                    s.NumerSesji,
                    s.NumerReferencyjnyFaktury,
                    s.OstatniBlad,
                    s.DataOstatniegoSprawdzenia
                FROM Faktury f
                LEFT JOIN WysylkiKsef s ON s.FakturaId=f.Id
                ORDER BY Id DESC;
            ";

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // DataWystawienia and TerminPlatnosci go through ParseDate. DataOstatniejWplaty,
                // written by SetPayment in "O" format, goes through DateTime.Parse. A NULL
                // KwotaZaplacona counts as 0.
                faktury.Add(
                    new FakturaListaItem
                    {
                        Id =
                            reader.GetInt64(0),

                        Numer =
                            reader.GetString(1),

                        DataWystawienia =
                            ParseDate(reader, 2),

                        RazemDoZaplaty =
                            reader.GetDecimal(3),
                        NabywcaNazwa =
                            reader.IsDBNull(4)
                                ? ""
                                : reader.GetString(4),
                        NumerKSeF =
                            reader.IsDBNull(5)
                                ? ""
                                : reader.GetString(5),

                        UpoPath =
                            reader.IsDBNull(6)
                                ? ""
                                : reader.GetString(6),

                        DataAkceptacjiKSeF =
                            reader.IsDBNull(7)
                                ? ""
                                : reader.GetString(7),
                        CzyKorekta = !reader.IsDBNull(8) && reader.GetInt32(8) == 1,
                        NumerFakturyKorygowanej = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        PowodKorekty = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        FakturaKorygowanaId = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                        TerminPlatnosci = ParseDate(reader, 12),
                        KwotaZaplacona = reader.IsDBNull(13) ? 0 : reader.GetDecimal(13),
                        DataOstatniejWplaty = reader.IsDBNull(14) ? null : DateTime.Parse(reader.GetString(14), CultureInfo.InvariantCulture),
                        KsefSubmissionStatus = reader.IsDBNull(15) ? string.Empty : reader.GetString(15),
                        KsefSessionReference = reader.IsDBNull(16) ? string.Empty : reader.GetString(16),
                        KsefInvoiceReference = reader.IsDBNull(17) ? string.Empty : reader.GetString(17),
                        KsefSubmissionError = reader.IsDBNull(18) ? string.Empty : reader.GetString(18),
                        KsefLastCheckedAt = reader.IsDBNull(19) ? null : DateTime.Parse(reader.GetString(19), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    });
            }

            return faktury;
        }

        /// <summary>
        /// Loads the whole register sorted by name, ignoring ASCII case. NULL text columns become
        /// empty strings and a NULL KrsRiskLevel becomes KrsRiskLevels.NotChecked. DataModyfikacji
        /// is parsed without a NULL check because the column is NOT NULL.
        /// </summary>
        public List<KartotekaKontrahenta> GetKontrahenci()
        {
            var list = new List<KartotekaKontrahenta>();
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Id,Nazwa,NIP,Adres,Telefon,Email,OsobaKontaktowa,Notatka,DataModyfikacji,VatStatus,VatStatusCheckedAt,KrsNumber,KrsRiskLevel,KrsRiskDetails,KrsRiskCheckedAt FROM Kontrahenci ORDER BY Nazwa COLLATE NOCASE;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) list.Add(new KartotekaKontrahenta
            {
                Id = reader.GetInt64(0), Nazwa = reader.GetString(1),
                NIP = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Adres = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Telefon = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Email = reader.IsDBNull(5) ? "" : reader.GetString(5),
                OsobaKontaktowa = reader.IsDBNull(6) ? "" : reader.GetString(6),
                Notatka = reader.IsDBNull(7) ? "" : reader.GetString(7),
                DataModyfikacji = DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                VatStatus = reader.IsDBNull(9) ? "" : reader.GetString(9),
                VatStatusCheckedAt = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture),
                KrsNumber = reader.IsDBNull(11) ? "" : reader.GetString(11),
                KrsRiskLevel = reader.IsDBNull(12) ? KrsRiskLevels.NotChecked : reader.GetString(12),
                KrsRiskDetails = reader.IsDBNull(13) ? "" : reader.GetString(13),
                KrsRiskCheckedAt = reader.IsDBNull(14) ? null : DateTime.Parse(reader.GetString(14), CultureInfo.InvariantCulture)
            });
            return list;
        }

        /// <summary>
        /// Returns the first stored contractor, in name order, that would duplicate the candidate,
        /// or null when there is none. Two rules apply. The first is equal NIP digits, checked only
        /// when the candidate's NIP contains digits. The second is equal name and equal address
        /// after collapsing whitespace and ignoring case. The candidate's own row is skipped by Id,
        /// so an edit does not report itself; a new candidate with Id 0 skips nothing. A blank
        /// candidate address matches a same-named contractor whose address is blank too.
        /// </summary>
        public KartotekaKontrahenta FindDuplicateKontrahent(
            KartotekaKontrahenta candidate)
        {
            var candidateNip = NormalizeContractorNip(candidate.NIP);
            var candidateName = NormalizeContractorText(candidate.Nazwa);
            var candidateAddress = NormalizeContractorText(candidate.Adres);
            foreach (var contractor in GetKontrahenci())
            {
                if (contractor.Id == candidate.Id) continue;
                if (!string.IsNullOrEmpty(candidateNip) &&
                    string.Equals(NormalizeContractorNip(contractor.NIP),
                        candidateNip, StringComparison.Ordinal))
                    return contractor;
                if (!string.IsNullOrEmpty(candidateName) &&
                    string.Equals(NormalizeContractorText(contractor.Nazwa),
                        candidateName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeContractorText(contractor.Adres),
                        candidateAddress, StringComparison.OrdinalIgnoreCase))
                    return contractor;
            }
            return null;
        }

        /// <summary>
        /// Keeps only digit characters: "PL 123-456-78-90" becomes "1234567890".
        /// </summary>
        private static string NormalizeContractorNip(string nip) =>
            new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>
        /// A null separator array splits on any whitespace, and the two options drop empty pieces
        /// and trim the rest, so "  Alfa \t Beta " becomes "Alfa Beta".
        /// </summary>
        private static string NormalizeContractorText(string value) =>
            string.Join(" ", (value ?? string.Empty).Split((char[])null,
                StringSplitOptions.RemoveEmptyEntries |
                StringSplitOptions.TrimEntries));

        /// <summary>
        /// Inserts when Id is 0 and otherwise updates the row with that Id; updating a missing Id
        /// changes nothing and raises no error. Every text property is trimmed, so each must be
        /// non-null. DataModyfikacji is always set to the current local time. The id of a new row
        /// is not written back to item.
        /// </summary>
        public void SaveKontrahent(KartotekaKontrahenta item)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = item.Id == 0
                ? "INSERT INTO Kontrahenci(Nazwa,NIP,Adres,Telefon,Email,OsobaKontaktowa,Notatka,DataModyfikacji,VatStatus,VatStatusCheckedAt,KrsNumber,KrsRiskLevel,KrsRiskDetails,KrsRiskCheckedAt) VALUES(@n,@nip,@a,@t,@e,@o,@note,@d,@vat,@vatDate,@krs,@risk,@riskDetails,@riskDate);"
                : "UPDATE Kontrahenci SET Nazwa=@n,NIP=@nip,Adres=@a,Telefon=@t,Email=@e,OsobaKontaktowa=@o,Notatka=@note,DataModyfikacji=@d,VatStatus=@vat,VatStatusCheckedAt=@vatDate,KrsNumber=@krs,KrsRiskLevel=@risk,KrsRiskDetails=@riskDetails,KrsRiskCheckedAt=@riskDate WHERE Id=@id;";
            command.Parameters.AddWithValue("@n", item.Nazwa.Trim());
            command.Parameters.AddWithValue("@nip", item.NIP.Trim());
            command.Parameters.AddWithValue("@a", item.Adres.Trim());
            command.Parameters.AddWithValue("@t", item.Telefon.Trim());
            command.Parameters.AddWithValue("@e", item.Email.Trim());
            command.Parameters.AddWithValue("@o", item.OsobaKontaktowa.Trim());
            command.Parameters.AddWithValue("@note", item.Notatka.Trim());
            command.Parameters.AddWithValue("@d", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@vat", item.VatStatus.Trim());
            command.Parameters.AddWithValue("@vatDate", item.VatStatusCheckedAt.HasValue ? item.VatStatusCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            command.Parameters.AddWithValue("@krs", item.KrsNumber.Trim());
            command.Parameters.AddWithValue("@risk", item.KrsRiskLevel.Trim());
            command.Parameters.AddWithValue("@riskDetails", item.KrsRiskDetails.Trim());
            command.Parameters.AddWithValue("@riskDate", item.KrsRiskCheckedAt.HasValue ? item.KrsRiskCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            // @id is bound in both branches; the INSERT text simply does not refer to it.
            command.Parameters.AddWithValue("@id", item.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes a VAT status and check time onto every contractor whose NIP digits equal the
        /// argument's digits. A NIP that does not reduce to exactly 10 digits, or one that matches
        /// nobody, leaves the table unchanged.
        /// </summary>
        public void UpdateKontrahentVatStatus(string nip, string status, DateTime checkedAt)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var ids = FindContractorIdsByNip(connection, nip);
            if (ids.Length == 0) return;
            var command = connection.CreateCommand();
            // The IN list is built from long ids read back from the database by
            // FindContractorIdsByNip, never from caller text.
            command.CommandText = "UPDATE Kontrahenci SET VatStatus=@status,VatStatusCheckedAt=@date WHERE Id IN (" + string.Join(',', ids) + ");";
            command.Parameters.AddWithValue("@status", status);
            command.Parameters.AddWithValue("@date", checkedAt.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Uses the same NIP matching as UpdateKontrahentVatStatus. A blank level becomes
        /// KrsRiskLevels.NotChecked, and a null checkedAt stores NULL, replacing any earlier check
        /// time.
        /// </summary>
        public void UpdateKontrahentKrsRisk(string nip, string krsNumber, string level, string details, DateTime? checkedAt)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var ids = FindContractorIdsByNip(connection, nip);
            if (ids.Length == 0) return;
            var command = connection.CreateCommand();
            command.CommandText = "UPDATE Kontrahenci SET KrsNumber=@krs,KrsRiskLevel=@level,KrsRiskDetails=@details,KrsRiskCheckedAt=@date WHERE Id IN (" + string.Join(',', ids) + ");";
            command.Parameters.AddWithValue("@krs", krsNumber ?? string.Empty);
            command.Parameters.AddWithValue("@level", string.IsNullOrWhiteSpace(level) ? KrsRiskLevels.NotChecked : level);
            command.Parameters.AddWithValue("@details", details ?? string.Empty);
            command.Parameters.AddWithValue("@date", checkedAt.HasValue ? checkedAt.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Aktualizuje jednocześnie status podatnika VAT i najnowszy wynik
        /// analizy rejestru KRS dla wszystkich kartotek o tym samym 10-cyfrowym NIP.
        /// Wynik KRS jest zapisywany tylko wtedy, gdy podano datę jego sprawdzenia.
        /// </summary>
        public int UpdateKontrahentVerification(
            string nip,
            string vatStatus,
            DateTime vatCheckedAt,
            string krsNumber,
            string riskLevel,
            string riskDetails,
            DateTime? riskCheckedAt)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var ids = FindContractorIdsByNip(connection, nip);
            if (ids.Length == 0) return 0;
            var command = connection.CreateCommand();
            // Each KRS column keeps its current value when @riskDate is NULL, so a VAT-only check
            // leaves the previous KRS result intact, while both VAT columns are always
            // overwritten. The returned ExecuteNonQuery count is the number of matching
            // contractors updated.
            command.CommandText = @"
                UPDATE Kontrahenci SET
                    VatStatus=@vat,
                    VatStatusCheckedAt=@vatDate,
                    KrsNumber=CASE WHEN @riskDate IS NULL THEN KrsNumber ELSE @krs END,
                    KrsRiskLevel=CASE WHEN @riskDate IS NULL THEN KrsRiskLevel ELSE @risk END,
                    KrsRiskDetails=CASE WHEN @riskDate IS NULL THEN KrsRiskDetails ELSE @details END,
                    KrsRiskCheckedAt=CASE WHEN @riskDate IS NULL THEN KrsRiskCheckedAt ELSE @riskDate END
                WHERE Id IN (" + string.Join(',', ids) + ");";
            command.Parameters.AddWithValue("@vat", vatStatus ?? string.Empty);
            command.Parameters.AddWithValue("@vatDate", vatCheckedAt.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@krs", krsNumber ?? string.Empty);
            command.Parameters.AddWithValue("@risk", string.IsNullOrWhiteSpace(riskLevel) ? KrsRiskLevels.NotChecked : riskLevel);
            command.Parameters.AddWithValue("@details", riskDetails ?? string.Empty);
            command.Parameters.AddWithValue("@riskDate", riskCheckedAt.HasValue
                ? riskCheckedAt.Value.ToString("O", CultureInfo.InvariantCulture)
                : DBNull.Value);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// NIPs may be stored with dashes or spaces, so matching cannot be a plain SQL equality.
        /// Every row is read and compared in C# after keeping only digits. Stored "123 456 78 90"
        /// and argument "123-456-78-90" both reduce to "1234567890" and match. An argument without
        /// exactly 10 digits returns an empty array without querying.
        /// </summary>
        private static long[] FindContractorIdsByNip(SqliteConnection connection, string nip)
        {
            var normalized = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (normalized.Length != 10) return Array.Empty<long>();
            var result = new List<long>();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Id,NIP FROM Kontrahenci;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var existing = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                if (new string(existing.Where(char.IsDigit).ToArray()) == normalized)
                    result.Add(reader.GetInt64(0));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Removes only the register entry. Faktury keeps its own copies of seller and buyer data
        /// and has no link to Kontrahenci, so no invoice changes.
        /// </summary>
        public void DeleteKontrahent(long id)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Kontrahenci WHERE Id=@id";
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads catalog items sorted by name. A NULL unit reads as "szt", any nonzero
        /// CzyMagazynowy as a warehouse item, and a NULL Sku as empty text.
        /// </summary>
        public List<PozycjaKatalogowa> GetKatalogPozycji()
        {
            var list = new List<PozycjaKatalogowa>();
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Id,Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku FROM KatalogPozycji ORDER BY Nazwa COLLATE NOCASE;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) list.Add(new PozycjaKatalogowa
            {
                Id = reader.GetInt64(0), Nazwa = reader.GetString(1), JednostkaMiary = reader.IsDBNull(2) ? "szt" : reader.GetString(2),
                CenaNetto = reader.GetDecimal(3), StawkaVat = reader.GetDecimal(4), DataModyfikacji = DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                IsWarehouseItem = !reader.IsDBNull(6) && reader.GetInt64(6) != 0,
                WarehouseProductId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                Sku = reader.IsDBNull(8) ? "" : reader.GetString(8)
            });
            return list;
        }

        /// <summary>
        /// Inserts when Id is 0 and otherwise updates by Id. Nazwa and JednostkaMiary are trimmed,
        /// so both must be non-null; DataModyfikacji is set to the current local time.
        /// </summary>
        public void SavePozycjaKatalogowa(PozycjaKatalogowa item)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = item.Id == 0
                ? "INSERT INTO KatalogPozycji(Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku) VALUES(@n,@j,@c,@v,@d,@m,@mp,@sku)"
                : "UPDATE KatalogPozycji SET Nazwa=@n,JednostkaMiary=@j,CenaNetto=@c,StawkaVat=@v,DataModyfikacji=@d,CzyMagazynowy=@m,MagazynProduktId=@mp,Sku=@sku WHERE Id=@id";
            command.Parameters.AddWithValue("@n", item.Nazwa.Trim());
            command.Parameters.AddWithValue("@j", item.JednostkaMiary.Trim());
            command.Parameters.AddWithValue("@c", item.CenaNetto);
            command.Parameters.AddWithValue("@v", item.StawkaVat);
            command.Parameters.AddWithValue("@d", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@m", item.IsWarehouseItem?1:0);
            command.Parameters.AddWithValue("@mp", item.WarehouseProductId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@sku", item.Sku ?? "");
            command.Parameters.AddWithValue("@id", item.Id);
            command.ExecuteNonQuery();
        }

        public void DeletePozycjaKatalogowa(long id)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM KatalogPozycji WHERE Id=@id";
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the stored paid total instead of adding to it: calling with 100 after a call
        /// with 300 leaves 100. DataOstatniejWplaty is set to now even when the amount is 0. An
        /// unknown id updates no row and raises no error.
        /// </summary>
        public void SetPayment(long invoiceId, decimal amount)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "UPDATE Faktury SET KwotaZaplacona=@amount, DataOstatniejWplaty=@date WHERE Id=@id";
            command.Parameters.AddWithValue("@amount", amount);
            command.Parameters.AddWithValue("@date", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@id", invoiceId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads a strict "yyyy-MM-dd" date. NULL gives DateTime.MinValue and any other text format
        /// throws FormatException. Faktury dates written by SaveInvoice and UpdateInvoice always
        /// use this format.
        /// </summary>
        private DateTime ParseDate(SqliteDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
                return DateTime.MinValue;

            var value = reader.GetString(index);

            return DateTime.ParseExact(
                value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads one invoice with its positions; an unknown id throws. The header reader is
        /// disposed before the positions query runs on the same connection. The stored totals
        /// SumaNetto, SumaVat, SumaBrutto and RazemDoZaplaty are not selected, nor are UPO, payment
        /// or submission data, so the returned object carries none of them. Positions come back
        /// without their row ids.
        /// </summary>
        public Faktura GetFakturaById(long id)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            var command =
                connection.CreateCommand();

            command.CommandText = @"
                SELECT
                    Numer,
                    DataWystawienia,
                    MiejsceWystawienia,
                    DataSprzedazy,
                    TerminPlatnosci,
                    RodzajPlatnosci,

                    SprzedawcaNazwa,
                    SprzedawcaNIP,
                    SprzedawcaAdres,    
                    SprzedawcaBank,
                    SprzedawcaKonto,

                    NabywcaNazwa,
                    NabywcaNIP,
                    NabywcaAdres,

                    WartoscOpakowanWydanych,
                    WartoscOpakowanZwroconych,
                    OpisOpakowan,
                    NumerKSeF,

                    CzyKorekta,
                    NumerFakturyKorygowanej,
                    PowodKorekty,
                    FakturaKorygowanaId,
                    DataWystawieniaFakturyKorygowanej,
                    NumerKsefFakturyKorygowanej,
                    CzyKorektaDanychNabywcy,
                    NabywcaNazwaPrzedKorekta,
                    NabywcaNipPrzedKorekta,
                    NabywcaAdresPrzedKorekta,
                    WartoscOpakowanWydanychPrzedKorekta,
                    WartoscOpakowanZwroconychPrzedKorekta,
                    Uwagi

                FROM Faktury
                WHERE Id=@id;
                ";

            command.Parameters.AddWithValue("@id", id);

            Faktura faktura;

            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    throw new Exception("Faktura nie znaleziona");

                faktura = new Faktura
                {
                    Id = id,
                    Numer = reader.GetString(0),
                    DataWystawienia = ParseDate(reader, 1),
                    MiejsceWystawienia = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    DataSprzedazy = ParseDate(reader, 3),
                    TerminPlatnosci = ParseDate(reader, 4),
                    RodzajPlatnosci = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Sprzedawca =
                        new Kontrahent
                        {
                            Nazwa = reader.GetString(6),
                            NIP = reader.GetString(7),
                            Adres = reader.GetString(8),
                            Bank =
                                reader.IsDBNull(9)
                                    ? ""
                                    : reader.GetString(9),

                            Konto =
                                reader.IsDBNull(10)
                                    ? ""
                                    : reader.GetString(10)
                        },

                    Nabywca =
                        new Kontrahent
                        {
                            Nazwa = reader.GetString(11),
                            NIP = reader.GetString(12),
                            Adres = reader.GetString(13)
                        },

                    WartoscOpakowanWydanych =
                        reader.GetDecimal(14),

                    WartoscOpakowanZwroconych =
                        reader.GetDecimal(15),

                    OpisOpakowan =
                        reader.IsDBNull(16)
                            ? ""

                            : reader.GetString(16),
                    NumerKSeF =
                        reader.IsDBNull(17)
                            ? ""

                            : reader.GetString(17),
                    CzyKorekta = !reader.IsDBNull(18) && reader.GetInt32(18) == 1,
                    NumerFakturyKorygowanej = reader.IsDBNull(19) ? "" : reader.GetString(19),
                    PowodKorekty = reader.IsDBNull(20) ? "" : reader.GetString(20),
                    FakturaKorygowanaId = reader.IsDBNull(21) ? null : reader.GetInt64(21),
                    DataWystawieniaFakturyKorygowanej = reader.IsDBNull(22) ? null : ParseDate(reader, 22),
                    NumerKsefFakturyKorygowanej = reader.IsDBNull(23) ? "" : reader.GetString(23),
                    CzyKorektaDanychNabywcy = !reader.IsDBNull(24) && reader.GetInt32(24) == 1,
                    NabywcaNazwaPrzedKorekta = reader.IsDBNull(25) ? "" : reader.GetString(25),
                    NabywcaNipPrzedKorekta = reader.IsDBNull(26) ? "" : reader.GetString(26),
                    NabywcaAdresPrzedKorekta = reader.IsDBNull(27) ? "" : reader.GetString(27),
                    WartoscOpakowanWydanychPrzedKorekta = reader.IsDBNull(28) ? 0 : reader.GetDecimal(28),
                    WartoscOpakowanZwroconychPrzedKorekta = reader.IsDBNull(29) ? 0 : reader.GetDecimal(29),
                    Uwagi = reader.IsDBNull(30) ? null : reader.GetString(30),
                    Pozycje = new List<PozycjaFaktury>()
                };
            }

            var pozycjeCmd =
                connection.CreateCommand();

            pozycjeCmd.CommandText = @"
                    SELECT Nazwa, Ilosc, CenaNetto, StawkaVat,
                        IloscPrzedKorekta, CenaNettoPrzedKorekta, IloscPoKorekcie, CenaNettoPoKorekcie
                        ,JednostkaMiary, CenaBrutto, TrybCeny, CenaBruttoPrzedKorekta, CenaBruttoPoKorekcie, MagazynProduktId
                    FROM Pozycje
                    WHERE FakturaId = @id;
                ";

            pozycjeCmd.Parameters.AddWithValue("@id", id);

            using var pozReader = pozycjeCmd.ExecuteReader();

            while (pozReader.Read())
            {
                // NULL correction and gross-price columns read as 0, a NULL unit as "szt", and a
                // NULL price mode as "Netto".
                faktura.Pozycje.Add(
                    new PozycjaFaktury
                    {
                        Nazwa = pozReader.GetString(0),
                        Ilosc = pozReader.GetDecimal(1),
                        CenaNetto = pozReader.GetDecimal(2),
                        StawkaVat = pozReader.GetDecimal(3),
                        IloscPrzedKorekta = pozReader.IsDBNull(4) ? 0 : pozReader.GetDecimal(4),
                        CenaNettoPrzedKorekta = pozReader.IsDBNull(5) ? 0 : pozReader.GetDecimal(5),
                        IloscPoKorekcie = pozReader.IsDBNull(6) ? 0 : pozReader.GetDecimal(6),
                        CenaNettoPoKorekcie = pozReader.IsDBNull(7) ? 0 : pozReader.GetDecimal(7),
                        JednostkaMiary = pozReader.IsDBNull(8) ? "szt" : pozReader.GetString(8),
                        CenaBrutto = pozReader.IsDBNull(9) ? 0 : pozReader.GetDecimal(9),
                        TrybCeny = pozReader.IsDBNull(10) ? "Netto" : pozReader.GetString(10),
                        CenaBruttoPrzedKorekta = pozReader.IsDBNull(11) ? 0 : pozReader.GetDecimal(11),
                        CenaBruttoPoKorekcie = pozReader.IsDBNull(12) ? 0 : pozReader.GetDecimal(12),
                        WarehouseProductId = pozReader.IsDBNull(13)
                            ? null
                            : pozReader.GetInt64(13)
                    }
                );
            }

            return faktura;
        }

        /// <summary>
        /// Records acceptance by KSeF. It sets the KSeF number, the UPO path and the acceptance
        /// time, then marks the submission row 'Przyjęta', inserting one with empty references if
        /// none exists. Once NumerKSeF is set, UpdateInvoice and DeleteInvoice refuse the invoice.
        /// An unknown id throws before the submission row is touched.
        /// </summary>
        public void UpdateKsefData(
        long fakturaId,
        string numerKSeF,
        string upoPath)
        {
            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            var command = connection.CreateCommand();

            command.CommandText = @"
                    UPDATE Faktury
                    SET 
                        NumerKSeF = @ksef,
                        UpoPath = @upo,
                        DataAkceptacjiKSeF = @data
                    WHERE Id = @id;
                ";

            command.Parameters.AddWithValue("@ksef", numerKSeF);
            command.Parameters.AddWithValue("@upo", upoPath ?? (object)DBNull.Value);
            // Acceptance time is local and uses "yyyy-MM-dd HH:mm:ss", not "O"; GetFaktury returns
            // it as the raw string.
            command.Parameters.AddWithValue("@data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@id", fakturaId);

            var rows = command.ExecuteNonQuery();

            if (rows == 0)
                throw new Exception($"Nie znaleziono faktury o ID [{fakturaId}]");

            // On conflict only the status, error and check time change, so any session and
            // reference values already saved stay in place. A newly inserted row gets the same
            // timestamp for sending and checking.
            var submission = connection.CreateCommand();
            submission.CommandText=@"
                        INSERT INTO WysylkiKsef
                            (FakturaId, Status, NumerSesji, NumerReferencyjnyFaktury, HashFaktury,
                             SciezkaXml, OstatniBlad, DataWyslania, DataOstatniegoSprawdzenia)
                        VALUES (@id, 'Przyjęta', '', '', '', '', '', @now, @now)
                        ON CONFLICT(FakturaId) DO UPDATE SET
                            Status='Przyjęta', OstatniBlad='', DataOstatniegoSprawdzenia=@now;";
            submission.Parameters.AddWithValue("@id",fakturaId);
            submission.Parameters.AddWithValue("@now",DateTime.Now.ToString("O",CultureInfo.InvariantCulture));
            submission.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens a connection and runs the upsert with no transaction.
        /// </summary>
        public void SaveKsefInvoice(FakturaKsef faktura)
        {
            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            SaveKsefInvoice(connection, null, faktura);
        }

        /// <summary>
        /// Upsert keyed on the unique KsefNumber: a new number inserts, and a known one overwrites
        /// every listed column and refreshes DownloadDate. XmlContent is in neither list, so saving
        /// the metadata again keeps XML stored by SaveKsefInvoiceXml. The transaction may be null,
        /// as the public overload passes.
        /// </summary>
        private static void SaveKsefInvoice(SqliteConnection connection, SqliteTransaction transaction, FakturaKsef faktura)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
                INSERT INTO FakturyKsef
                (KsefNumber, InvoiceNumber, IssueDate, InvoicingDate, SellerNip, SellerName,
                 BuyerNip, BuyerName, NetAmount, VatAmount, GrossAmount, Currency, InvoiceType,
                 InvoiceHash, Kierunek, DownloadDate)
                VALUES
                (@ksef, @invoice, @issue, @invoicing, @snip, @sname, @bnip, @bname,
                 @net, @vat, @gross, @currency, @type, @hash, @kierunek, @download)
                ON CONFLICT(KsefNumber) DO UPDATE SET
                    InvoiceNumber=excluded.InvoiceNumber,
                    IssueDate=excluded.IssueDate,
                    InvoicingDate=excluded.InvoicingDate,
                    SellerNip=excluded.SellerNip,
                    SellerName=excluded.SellerName,
                    BuyerNip=excluded.BuyerNip,
                    BuyerName=excluded.BuyerName,
                    NetAmount=excluded.NetAmount,
                    VatAmount=excluded.VatAmount,
                    GrossAmount=excluded.GrossAmount,
                    Currency=excluded.Currency,
                    InvoiceType=excluded.InvoiceType,
                    InvoiceHash=excluded.InvoiceHash,
                    Kierunek=excluded.Kierunek,
                    DownloadDate=excluded.DownloadDate;";

            command.Parameters.AddWithValue("@ksef", faktura.KsefNumber);
            command.Parameters.AddWithValue("@invoice", faktura.InvoiceNumber);
            command.Parameters.AddWithValue("@issue", faktura.IssueDate.ToString("yyyy-MM-dd"));
            // IssueDate keeps only the date, while InvoicingDate keeps the time; ParseDatabaseDate
            // accepts both shapes.
            command.Parameters.AddWithValue("@invoicing", faktura.InvoicingDate.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@snip", faktura.SellerNip);
            command.Parameters.AddWithValue("@sname", faktura.SellerName);
            command.Parameters.AddWithValue("@bnip", faktura.BuyerNip);
            command.Parameters.AddWithValue("@bname", faktura.BuyerName);
            command.Parameters.AddWithValue("@net", faktura.NetAmount);
            command.Parameters.AddWithValue("@vat", faktura.VatAmount);
            command.Parameters.AddWithValue("@gross", faktura.GrossAmount);
            command.Parameters.AddWithValue("@currency", faktura.Currency);
            command.Parameters.AddWithValue("@type", faktura.InvoiceType);
            command.Parameters.AddWithValue("@hash", faktura.InvoiceHash);
            command.Parameters.AddWithValue("@kierunek", faktura.Kierunek);
            command.Parameters.AddWithValue("@download", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves downloaded purchase invoices and gives each a Koszty row, all in one transaction.
        /// The caller's objects are modified: Kierunek becomes "Zakup" and SellerNip keeps only
        /// digits, so the join with RegulyKosztow, which stores digit-only NIPs, can match. INSERT
        /// OR IGNORE relies on Koszty.FakturaKsefId being UNIQUE. On a repeated download the
        /// existing cost row, with any category or status the user set, stays as it was.
        /// </summary>
        public void SaveKsefPurchaseInvoices(IEnumerable<FakturaKsef> invoices)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            foreach (var invoice in invoices)
            {
                invoice.Kierunek = "Zakup";
                invoice.SellerNip = new string((invoice.SellerNip ?? string.Empty)
                    .Where(char.IsDigit).ToArray());
                SaveKsefInvoice(connection, transaction, invoice);
                using var costCommand = connection.CreateCommand();
                costCommand.Transaction = transaction;
                // Example: seller "123-456-78-90" becomes "1234567890". If a rule for that NIP has
                // category X and a cost percent of 50, the new row takes X and 50; without a rule
                // it takes 'Nieprzypisany' and 100 for both percentages. Status always starts as
                // 'Do sprawdzenia'.
                costCommand.CommandText = @"
                    INSERT OR IGNORE INTO Koszty
                    (FakturaKsefId, Kategoria, Status, ProcentKosztu, ProcentOdliczeniaVat,
                     CzyOplacony, Notatka, DataModyfikacji)
                    SELECT fk.Id,
                           COALESCE(r.Kategoria, 'Nieprzypisany'),
                           'Do sprawdzenia',
                            COALESCE(r.ProcentKosztu, 100),
                            COALESCE(r.ProcentOdliczeniaVat, 100),
                           0, '', @modified
                    FROM FakturyKsef fk
                    LEFT JOIN RegulyKosztow r ON r.SprzedawcaNip=fk.SellerNip
                    WHERE fk.KsefNumber=@ksef;";
                costCommand.Parameters.AddWithValue("@ksef", invoice.KsefNumber);
                costCommand.Parameters.AddWithValue("@modified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                costCommand.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Returns all rules sorted by seller name, ignoring ASCII case, then by NIP; a NULL
        /// DataModyfikacji reads as DateTime.MinValue.
        /// </summary>
        public List<RegulaKosztu> GetRegulyKosztow()
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT Id, SprzedawcaNip, SprzedawcaNazwa, Kategoria,
                       ProcentKosztu, ProcentOdliczeniaVat, DataModyfikacji
                FROM RegulyKosztow
                ORDER BY SprzedawcaNazwa COLLATE NOCASE, SprzedawcaNip;";
            var result = new List<RegulaKosztu>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new RegulaKosztu
                {
                    Id = reader.GetInt64(0),
                    SprzedawcaNip = reader.GetString(1),
                    SprzedawcaNazwa = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    Kategoria = reader.GetString(3),
                    ProcentKosztu = reader.GetDecimal(4),
                    ProcentOdliczeniaVat = reader.GetDecimal(5),
                    DataModyfikacji = reader.IsDBNull(6) ? DateTime.MinValue :
                        DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture)
                });
            return result;
        }

        /// <summary>
        /// Reduces the argument to digits before the lookup, so "123-456-78-90" finds the rule
        /// stored as "1234567890". Returns null when no digits remain or no rule exists.
        /// </summary>
        public RegulaKosztu GetRegulaKosztu(string sprzedawcaNip)
        {
            var nip = new string((sprzedawcaNip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(nip)) return null;
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT Id, SprzedawcaNip, SprzedawcaNazwa, Kategoria,
                       ProcentKosztu, ProcentOdliczeniaVat, DataModyfikacji
                FROM RegulyKosztow WHERE SprzedawcaNip=@nip LIMIT 1;";
            command.Parameters.AddWithValue("@nip", nip);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            return new RegulaKosztu
            {
                Id = reader.GetInt64(0),
                SprzedawcaNip = reader.GetString(1),
                SprzedawcaNazwa = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Kategoria = reader.GetString(3),
                ProcentKosztu = reader.GetDecimal(4),
                ProcentOdliczeniaVat = reader.GetDecimal(5),
                DataModyfikacji = reader.IsDBNull(6) ? DateTime.MinValue :
                    DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Validates the rule, then upserts it on the seller NIP. The NIP must have exactly 10
        /// digits after other characters are stripped, the category must not be blank, and both
        /// percentages must lie in 0..100 inclusive. A second save for the same NIP replaces the
        /// earlier rule. Only cost rows created later by SaveKsefPurchaseInvoices pick the rule up;
        /// existing Koszty rows keep their values.
        /// </summary>
        public void SaveRegulaKosztu(RegulaKosztu regula)
        {
            var nip = new string((regula.SprzedawcaNip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (nip.Length != 10)
                throw new ArgumentException("NIP reguły kosztu musi zawierać 10 cyfr.", nameof(regula));
            if (string.IsNullOrWhiteSpace(regula.Kategoria))
                throw new ArgumentException("Kategoria reguły kosztu jest wymagana.", nameof(regula));
            if (regula.ProcentKosztu < 0 || regula.ProcentKosztu > 100 ||
                regula.ProcentOdliczeniaVat < 0 || regula.ProcentOdliczeniaVat > 100)
                throw new ArgumentOutOfRangeException(nameof(regula), "Procenty reguły muszą mieścić się od 0 do 100.");
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO RegulyKosztow
                    (SprzedawcaNip, SprzedawcaNazwa, Kategoria, ProcentKosztu,
                     ProcentOdliczeniaVat, DataModyfikacji)
                VALUES (@nip, @name, @category, @cost, @vat, @modified)
                ON CONFLICT(SprzedawcaNip) DO UPDATE SET
                    SprzedawcaNazwa=excluded.SprzedawcaNazwa,
                    Kategoria=excluded.Kategoria,
                    ProcentKosztu=excluded.ProcentKosztu,
                    ProcentOdliczeniaVat=excluded.ProcentOdliczeniaVat,
                    DataModyfikacji=excluded.DataModyfikacji;";
            command.Parameters.AddWithValue("@nip", nip);
            command.Parameters.AddWithValue("@name", regula.SprzedawcaNazwa?.Trim() ?? string.Empty);
            command.Parameters.AddWithValue("@category", regula.Kategoria.Trim());
            command.Parameters.AddWithValue("@cost", regula.ProcentKosztu);
            command.Parameters.AddWithValue("@vat", regula.ProcentOdliczeniaVat);
            command.Parameters.AddWithValue("@modified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removing a rule leaves existing Koszty rows unchanged; later imports from that seller
        /// fall back to the defaults.
        /// </summary>
        public void DeleteRegulaKosztu(long id)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM RegulyKosztow WHERE Id=@id;";
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteScalar gives null when no row matches and DBNull when XmlContent is NULL; both
        /// become null, so a caller cannot tell an unknown number from one without stored XML.
        /// </summary>
        public string GetKsefInvoiceXml(string ksefNumber)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT XmlContent FROM FakturyKsef WHERE KsefNumber=@ksef LIMIT 1;";
            command.Parameters.AddWithValue("@ksef", ksefNumber);
            var value = command.ExecuteScalar();
            return value == null || value == DBNull.Value
                ? null
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for an unknown number. Only the selected fields are filled; amounts, buyer
        /// data and the rest keep their default values.
        /// </summary>
        public FakturaKsef GetKsefInvoiceMetadata(string ksefNumber)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // Lista kosztów nie potrzebuje ponownie wczytywać całego XML FA_VAT.
            command.CommandText = @"
                SELECT KsefNumber, InvoiceNumber, IssueDate, InvoicingDate, SellerNip, SellerName,
                       InvoiceHash
                FROM FakturyKsef
                WHERE KsefNumber=@ksef
                LIMIT 1;";
            command.Parameters.AddWithValue("@ksef", ksefNumber);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            return new FakturaKsef
            {
                KsefNumber = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                InvoiceNumber = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                IssueDate = ParseDatabaseDate(reader, 2),
                InvoicingDate = ParseDatabaseDate(reader, 3),
                SellerNip = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                SellerName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                InvoiceHash = reader.IsDBNull(6) ? string.Empty : reader.GetString(6)
            };
        }

        /// <summary>
        /// Lenient counterpart of ParseDate. It accepts "yyyy-MM-dd" (IssueDate) and "yyyy-MM-dd
        /// HH:mm:ss" (InvoicingDate), tolerates stray whitespace, and treats text without an offset
        /// as local time. It returns DateTime.MinValue instead of throwing when the value is NULL
        /// or cannot be parsed.
        /// </summary>
        private static DateTime ParseDatabaseDate(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal)) return DateTime.MinValue;
            return DateTime.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out var dt)
                ? dt
                : DateTime.MinValue;
        }

        /// <summary>
        /// Attaches XML to an already saved downloaded invoice; blank XML throws ArgumentException.
        /// Because KsefNumber is unique, any row count other than 1 means the number is unknown,
        /// and that throws as well.
        /// </summary>
        public void SaveKsefInvoiceXml(string ksefNumber, string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                throw new ArgumentException("Treść XML faktury jest pusta.", nameof(xmlContent));
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE FakturyKsef SET XmlContent=@xml WHERE KsefNumber=@ksef;";
            command.Parameters.AddWithValue("@xml", xmlContent);
            command.Parameters.AddWithValue("@ksef", ksefNumber);
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "Nie znaleziono faktury KSeF do zapisania szczegółów XML.");
        }

        /// <summary>
        /// Lists cost entries for an optional issue-date range, newest first. The INNER JOIN
        /// returns only FakturyKsef rows that have a Koszty row. Both bounds are inclusive and are
        /// compared through SQLite's date(), so the time part of a DateTime argument is ignored. A
        /// null bound is passed as NULL and switches its own condition off.
        /// </summary>
        public List<KosztListaItem> GetKoszty(
            DateTime? from = null,
            DateTime? to = null)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT fk.Id, fk.KsefNumber, fk.InvoiceNumber, fk.IssueDate, fk.SellerNip,
                       fk.SellerName, fk.NetAmount, fk.VatAmount, fk.GrossAmount, fk.Currency,
                       k.Kategoria, k.Status, k.ProcentKosztu, k.ProcentOdliczeniaVat,
                       k.CzyOplacony, k.DataPlatnosci, k.Notatka
                FROM FakturyKsef fk
                INNER JOIN Koszty k ON k.FakturaKsefId=fk.Id
                WHERE (@from IS NULL OR date(fk.IssueDate) >= date(@from))
                  AND (@to IS NULL OR date(fk.IssueDate) <= date(@to))
                ORDER BY date(fk.IssueDate) DESC, fk.Id DESC;";
            // Passing the same day as from and to returns only invoices issued on that day,
            // because both sides reduce to "yyyy-MM-dd".
            command.Parameters.AddWithValue("@from",
                from.HasValue ? from.Value.ToString("yyyy-MM-dd") : DBNull.Value);
            command.Parameters.AddWithValue("@to",
                to.HasValue ? to.Value.ToString("yyyy-MM-dd") : DBNull.Value);
            var result = new List<KosztListaItem>();
            using var reader = command.ExecuteReader();
            // NULL category and status read as 'Nieprzypisany' and 'Do sprawdzenia', matching the
            // column defaults, but NULL percentages read as 0 and a NULL currency as "PLN".
            while (reader.Read())
                result.Add(new KosztListaItem
                {
                    FakturaKsefId = reader.GetInt32(0),
                    KsefNumber = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    InvoiceNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    IssueDate = reader.IsDBNull(3) ? DateTime.MinValue :
                        DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                    SellerNip = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    SellerName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    NetAmount = reader.IsDBNull(6) ? 0 : reader.GetDecimal(6),
                    VatAmount = reader.IsDBNull(7) ? 0 : reader.GetDecimal(7),
                    GrossAmount = reader.IsDBNull(8) ? 0 : reader.GetDecimal(8),
                    Currency = reader.IsDBNull(9) ? "PLN" : reader.GetString(9),
                    Category = reader.IsDBNull(10) ? "Nieprzypisany" : reader.GetString(10),
                    Status = reader.IsDBNull(11) ? "Do sprawdzenia" : reader.GetString(11),
                    CostPercent = reader.IsDBNull(12) ? 0 : reader.GetDecimal(12),
                    VatDeductionPercent = reader.IsDBNull(13) ? 0 : reader.GetDecimal(13),
                    IsPaid = !reader.IsDBNull(14) && reader.GetInt32(14) == 1,
                    PaymentDate = reader.IsDBNull(15) ? null :
                        DateTime.Parse(reader.GetString(15), CultureInfo.InvariantCulture),
                    Note = reader.IsDBNull(16) ? "" : reader.GetString(16)
                });
            return result;
        }

        /// <summary>
        /// Wraps InsertManualPurchaseCost in its own connection and transaction and returns the new
        /// FakturyKsef id. Any throw inside leaves the transaction uncommitted, so the header, cost
        /// row and lines are stored together or not at all.
        /// </summary>
        public long SaveManualPurchaseCost(WarehouseReceiptSource source, IReadOnlyCollection<WarehouseImportLine> lines)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            var id = InsertManualPurchaseCost(connection, transaction, source, lines);
            transaction.Commit();
            return id;
        }

        /// <summary>
        /// Reads the lines of one manual cost back in insertion order. Nazwa fills both ProductName
        /// and SourceName, and Ilosc fills both Quantity and OriginalQuantity. A NULL unit reads as
        /// "szt".
        /// </summary>
        public List<WarehouseImportLine> GetManualPurchaseCostLines(int invoiceId)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Nazwa,Ilosc,Jednostka,CenaNetto,StawkaVat,Sku FROM KosztPozycjeManualne WHERE FakturaKsefId=@id ORDER BY Id;";
            command.Parameters.AddWithValue("@id", invoiceId);
            using var reader = command.ExecuteReader();
            var result = new List<WarehouseImportLine>();
            while (reader.Read()) result.Add(new WarehouseImportLine
            {
                ProductName = reader.GetString(0),
                SourceName = reader.GetString(0),
                Quantity = reader.GetDecimal(1),
                OriginalQuantity = reader.GetDecimal(1),
                Unit = reader.IsDBNull(2) ? "szt" : reader.GetString(2),
                PurchasePriceNet = reader.GetDecimal(3),
                VatRate = reader.GetDecimal(4),
                Sku = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
            });
            return result;
        }

        /// <summary>
        /// Records a purchase invoice from outside KSeF. It writes a FakturyKsef row with Kierunek
        /// 'KosztManualny', one Koszty row, and one KosztPozycjeManualne row per accepted line. It
        /// works on the caller's connection and transaction, so it can join other writes. Only
        /// lines marked Include, with a positive quantity and a non-blank name, are kept, and an
        /// empty result throws.
        /// </summary>
        internal static long InsertManualPurchaseCost(SqliteConnection connection, SqliteTransaction transaction, WarehouseReceiptSource source, IReadOnlyCollection<WarehouseImportLine> lines)
        {
            var included = lines.Where(x => x.Include && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.ProductName)).ToList();
            if (included.Count == 0) throw new InvalidOperationException("Dodaj co najmniej jedną prawidłową pozycję faktury.");
            using (var exists = connection.CreateCommand())
            {
                exists.Transaction = transaction;
                // A second manual invoice with the same trimmed number and supplier NIP throws;
                // the NIP is compared as trimmed text, not reduced to digits.
                exists.CommandText = "SELECT EXISTS(SELECT 1 FROM FakturyKsef WHERE Kierunek='KosztManualny' AND InvoiceNumber=@number AND SellerNip=@nip);";
                exists.Parameters.AddWithValue("@number", source.DocumentNumber.Trim());
                exists.Parameters.AddWithValue("@nip", source.SupplierNip.Trim());
                if (Convert.ToInt64(exists.ExecuteScalar()) != 0) throw new InvalidOperationException("Ta faktura spoza KSeF jest już zapisana w kosztach.");
            }
            // Header totals are the sums over the kept lines: NetValue 100 and 50 with VatValue 23
            // and 11.5 give net 150, VAT 34.5 and gross 184.5.
            var net = included.Sum(x => x.NetValue); var vat = included.Sum(x => x.VatValue);
            long id;
            using (var header = connection.CreateCommand())
            {
                header.Transaction = transaction;
                header.CommandText = "INSERT INTO FakturyKsef(KsefNumber,InvoiceNumber,IssueDate,InvoicingDate,SellerNip,SellerName,NetAmount,VatAmount,GrossAmount,Currency,InvoiceType,InvoiceHash,Kierunek,DownloadDate,XmlContent)\nVALUES(@key,@number,@date,@date,@nip,@name,@net,@vat,@gross,'PLN','VAT','','KosztManualny',@now,NULL); SELECT last_insert_rowid();";
                // KsefNumber is UNIQUE and NOT NULL, so a manual entry gets a generated key:
                // "MANUAL:" followed by the 32 hex digits of a new GUID. DeleteManualPurchaseCost
                // identifies such rows by Kierunek, not by this key.
                header.Parameters.AddWithValue("@key", "MANUAL:" + Guid.NewGuid().ToString("N"));
                header.Parameters.AddWithValue("@number", source.DocumentNumber.Trim()); header.Parameters.AddWithValue("@date", source.DocumentDate.ToString("yyyy-MM-dd"));
                header.Parameters.AddWithValue("@nip", source.SupplierNip.Trim()); header.Parameters.AddWithValue("@name", source.SupplierName.Trim());
                header.Parameters.AddWithValue("@net", net); header.Parameters.AddWithValue("@vat", vat); header.Parameters.AddWithValue("@gross", net + vat);
                // last_insert_rowid runs in the same batch and supplies the header id used for the
                // cost row and the lines.
                header.Parameters.AddWithValue("@now", DateTime.Now.ToString("O")); id = Convert.ToInt64(header.ExecuteScalar());
            }
            using (var cost = connection.CreateCommand())
            {
                cost.Transaction = transaction;
                // Manual costs start as 'Do klasyfikacji' rather than 'Do sprawdzenia'; this is
                // also the status Initialize assigns to older manual costs.
                cost.CommandText = "INSERT INTO Koszty(FakturaKsefId,Kategoria,Status,ProcentKosztu,ProcentOdliczeniaVat,CzyOplacony,Notatka,DataModyfikacji)\nVALUES(@id,'Nieprzypisany','Do klasyfikacji',100,100,0,'Faktura zakupu wprowadzona ręcznie spoza KSeF',@now);";
                cost.Parameters.AddWithValue("@id", id); cost.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); cost.ExecuteNonQuery();
            }
            // Names are trimmed, while units and prices are stored as given; a null Sku becomes
            // empty text to satisfy the NOT NULL column.
            foreach (var line in included)
            {
                using var position = connection.CreateCommand();
                position.Transaction = transaction;
                position.CommandText = "INSERT INTO KosztPozycjeManualne(FakturaKsefId,Nazwa,Ilosc,Jednostka,CenaNetto,StawkaVat,Sku) VALUES(@id,@name,@quantity,@unit,@price,@vat,@sku);";
                position.Parameters.AddWithValue("@id", id); position.Parameters.AddWithValue("@name", line.ProductName.Trim()); position.Parameters.AddWithValue("@quantity", line.Quantity);
                position.Parameters.AddWithValue("@unit", line.Unit); position.Parameters.AddWithValue("@price", line.PurchasePriceNet); position.Parameters.AddWithValue("@vat", line.VatRate);
                position.Parameters.AddWithValue("@sku", line.Sku ?? string.Empty); position.ExecuteNonQuery();
            }
            return id;
        }

        /// <summary>
        /// Removes a manual cost with its lines and cost row in one transaction. An unknown id is
        /// refused, and so is a row with any other Kierunek, such as a downloaded purchase. When
        /// MagazynDokumenty exists and holds a non-cancelled 'ManualPurchase' document for this
        /// invoice, deletion is refused as well.
        /// </summary>
        public void DeleteManualPurchaseCost(int invoiceId)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var kind = connection.CreateCommand();
            kind.Transaction = transaction;
            kind.CommandText="SELECT Kierunek,InvoiceNumber,SellerNip FROM FakturyKsef WHERE Id=@id;";
            kind.Parameters.AddWithValue("@id",invoiceId);
            string type,number,nip;
            using (var reader=kind.ExecuteReader())
            {
                if(!reader.Read()) throw new InvalidOperationException("Nie znaleziono wpisu kosztowego.");
                type=reader.IsDBNull(0)?string.Empty:reader.GetString(0);
                number=reader.IsDBNull(1)?string.Empty:reader.GetString(1);
                nip=reader.IsDBNull(2)?string.Empty:reader.GetString(2);
            }
            if(!string.Equals(type,"KosztManualny",StringComparison.Ordinal))
                throw new InvalidOperationException("Można usuwać tylko koszty wprowadzone ręcznie poza KSeF.");
            // The key is the NIP's digits, a "|", then the trimmed invoice number: NIP
            // "123-456-78-90" with number " FZ/7 " gives "1234567890|FZ/7".
            var sourceKey=new string(nip.Where(char.IsDigit).ToArray())+"|"+number.Trim();
            using (var warehouseExists=connection.CreateCommand())
            {
                warehouseExists.Transaction=transaction;
                // MagazynDokumenty is not created by Initialize, so its presence is checked first;
                // querying a missing table would raise an error.
                warehouseExists.CommandText="SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='MagazynDokumenty');";
                if(Convert.ToInt64(warehouseExists.ExecuteScalar())!=0)
                using(var warehouseCommand=connection.CreateCommand())
                {
                    warehouseCommand.Transaction=transaction;
                    warehouseCommand.CommandText="SELECT EXISTS(SELECT 1 FROM MagazynDokumenty WHERE TypZrodla='ManualPurchase' AND IdZrodla=@key AND Status<>'Anulowany');";
                    warehouseCommand.Parameters.AddWithValue("@key",sourceKey);
                    if(Convert.ToInt64(warehouseCommand.ExecuteScalar())!=0)
                        throw new InvalidOperationException("Najpierw anuluj powiązany dokument PZ w Magazynie. Dopiero po wycofaniu jego wpływu na stan można usunąć fakturę z kosztów.");
                }
            }
            // Lines and the cost row go first, then the header they reference.
            using (var positions=connection.CreateCommand()) { positions.Transaction=transaction; positions.CommandText="DELETE FROM KosztPozycjeManualne WHERE FakturaKsefId=@id;"; positions.Parameters.AddWithValue("@id",invoiceId); positions.ExecuteNonQuery(); }
            using (var cost=connection.CreateCommand()) { cost.Transaction=transaction; cost.CommandText="DELETE FROM Koszty WHERE FakturaKsefId=@id;"; cost.Parameters.AddWithValue("@id",invoiceId); cost.ExecuteNonQuery(); }
            // The repeated Kierunek condition restricts the delete to manual rows, matching the
            // check made above.
            using (var invoice=connection.CreateCommand()) { invoice.Transaction=transaction; invoice.CommandText="DELETE FROM FakturyKsef WHERE Id=@id AND Kierunek='KosztManualny';"; invoice.Parameters.AddWithValue("@id",invoiceId); invoice.ExecuteNonQuery(); }
            transaction.Commit();
        }

        /// <summary>
        /// Saves the user's classification for one cost, keyed by FakturaKsefId. Percentages
        /// outside 0..100 throw before any database access. Category and status are trimmed; null
        /// ones become 'Nieprzypisany' and 'Do sprawdzenia'. PaymentDate is stored as "yyyy-MM-dd"
        /// or NULL.
        /// </summary>
        public void UpdateKoszt(KosztListaItem cost)
        {
            if (cost.CostPercent < 0 || cost.CostPercent > 100 ||
                cost.VatDeductionPercent < 0 || cost.VatDeductionPercent > 100)
                throw new ArgumentOutOfRangeException(nameof(cost),
                    "Procent kosztu i odliczenia VAT musi mieścić się od 0 do 100.");
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"
                UPDATE Koszty SET Kategoria=@category, Status=@status,
                    ProcentKosztu=@costPercent, ProcentOdliczeniaVat=@vatPercent,
                    CzyOplacony=@paid, DataPlatnosci=@paymentDate, Notatka=@note,
                    DataModyfikacji=@modified
                WHERE FakturaKsefId=@invoiceId;";
            command.Parameters.AddWithValue("@category", cost.Category?.Trim() ?? "Nieprzypisany");
            command.Parameters.AddWithValue("@status", cost.Status?.Trim() ?? "Do sprawdzenia");
            command.Parameters.AddWithValue("@costPercent", cost.CostPercent);
            command.Parameters.AddWithValue("@vatPercent", cost.VatDeductionPercent);
            command.Parameters.AddWithValue("@paid", cost.IsPaid ? 1 : 0);
            command.Parameters.AddWithValue("@paymentDate", cost.PaymentDate.HasValue ?
                cost.PaymentDate.Value.ToString("yyyy-MM-dd") : DBNull.Value);
            command.Parameters.AddWithValue("@note", cost.Note ?? "");
            command.Parameters.AddWithValue("@modified",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@invoiceId", cost.FakturaKsefId);
            // FakturaKsefId is unique in Koszty, so any count other than 1 means no cost row
            // exists for that invoice.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Nie znaleziono kosztu do aktualizacji.");
        }

        /// <summary>
        /// Uaktualnia stare absolutne ścieżki plików po przeniesieniu katalogu
        /// dokumentów na innego użytkownika lub inną lokalizację.
        /// </summary>
        public int ReplaceDocumentPathRoot(string oldRoot, string newRoot)
        {
            // GetFullPath makes relative roots absolute, and TrimEndingDirectorySeparator drops a
            // trailing separator, so "C:\Dane\" and "C:\Dane" give the same prefix length below.
            // Roots that are equal ignoring case update nothing and return 0.
            oldRoot = System.IO.Path.TrimEndingDirectorySeparator(
                System.IO.Path.GetFullPath(oldRoot));
            newRoot = System.IO.Path.TrimEndingDirectorySeparator(
                System.IO.Path.GetFullPath(newRoot));
            if (string.Equals(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase))
                return 0;

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            int updated = 0;
            // The table and column names come from this fixed array and are spliced into the SQL
            // text; only the values are parameters.
            var targets = new[]
            {
                ("Faktury", "UpoPath"),
                ("WysylkiKsef", "SciezkaXml")
            };
            foreach (var (table, column) in targets)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $@"
                    UPDATE {table}
                    SET {column} = @newRoot || substr({column}, @suffixStart)
                    WHERE {column} IS NOT NULL
                      AND lower(substr({column}, 1, @oldLength)) = lower(@oldRoot)
                      AND (length({column}) = @oldLength
                           OR substr({column}, @suffixStart, 1) IN ('\', '/'));";
                command.Parameters.AddWithValue("@newRoot", newRoot);
                command.Parameters.AddWithValue("@oldRoot", oldRoot);
                command.Parameters.AddWithValue("@oldLength", oldRoot.Length);
                command.Parameters.AddWithValue("@suffixStart", oldRoot.Length + 1);
                // The return value is the total number of rows changed across both tables, all
                // committed together.
                updated += command.ExecuteNonQuery();
            }
            transaction.Commit();
            return updated;
        }
        /// <summary>
        /// Saves a packaging note and its positions in one transaction. A note without positions
        /// throws before any connection opens. Numer is UNIQUE, so reusing a number makes the
        /// insert fail and nothing is committed. GetNextPackagingNoteNumber returns the lowest
        /// number still free when it is called.
        /// </summary>
        public void SavePackagingNote(NotaOpakowaniowa note)
        {
            if (note.Pozycje.Count == 0) throw new ArgumentException("Nota musi zawierać pozycje.", nameof(note));
            using var connection = new SqliteConnection(ConnectionString); connection.Open();
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"INSERT INTO NotyOpakowaniowe
                (Numer,DataWystawienia,FakturaId,NumerFaktury,WystawcaNazwa,WystawcaNip,WystawcaAdres,OdbiorcaNazwa,OdbiorcaNip,OdbiorcaAdres,Uwagi)
                VALUES(@n,@d,@fid,@fn,@wn,@wi,@wa,@on,@oi,@oa,@u); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@n", note.Numer);
                command.Parameters.AddWithValue("@d", note.DataWystawienia.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@fid", note.FakturaId ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@fn", note.NumerFaktury);
                command.Parameters.AddWithValue("@wn", note.Wystawca.Nazwa);
                command.Parameters.AddWithValue("@wi", note.Wystawca.NIP); command.Parameters.AddWithValue("@wa", note.Wystawca.Adres);
                command.Parameters.AddWithValue("@on", note.Odbiorca.Nazwa);
                command.Parameters.AddWithValue("@oi", note.Odbiorca.NIP); command.Parameters.AddWithValue("@oa", note.Odbiorca.Adres);
                command.Parameters.AddWithValue("@u", note.Uwagi);
                // The header insert and last_insert_rowid run in one batch; the id goes into
                // note.Id and is then used as NotaId for every position.
                note.Id = Convert.ToInt64(command.ExecuteScalar());
                foreach (var item in note.Pozycje)
                {
                    using var c = connection.CreateCommand();
                    c.Transaction = transaction;
                    c.CommandText = "INSERT INTO PozycjeNotOpakowaniowych\n                    (NotaId,RodzajOperacji,RodzajOpakowania,Pojemnosc,Ilosc,KaucjaJednostkowa)\n                    VALUES(@id,@o,@r,@p,@i,@k)";
                    c.Parameters.AddWithValue("@id", note.Id); c.Parameters.AddWithValue("@o", item.RodzajOperacji);
                    c.Parameters.AddWithValue("@r", item.RodzajOpakowania); c.Parameters.AddWithValue("@p", item.Pojemnosc);
                    c.Parameters.AddWithValue("@i", item.Ilosc); c.Parameters.AddWithValue("@k", item.KaucjaJednostkowa);
                    c.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
        /// <summary>
        /// Returns the lowest unused "NO/&lt;year&gt;/NNNN" number for the year of date,
        /// zero-padded to four digits, filling gaps: with NO/&lt;year&gt;/0001 and
        /// NO/&lt;year&gt;/0003 taken, it returns NO/&lt;year&gt;/0002.
        /// </summary>
        public string GetNextPackagingNoteNumber(DateTime date)
        {
            using var connection = new SqliteConnection(ConnectionString); connection.Open();
            using var command = connection.CreateCommand();
            // LIKE with the prefix and % selects every note of that year; SQLite's LIKE ignores
            // ASCII case.
            command.CommandText = "SELECT Numer FROM NotyOpakowaniowe WHERE Numer LIKE @prefix";
            var prefix = $"NO/{date:yyyy}/";
            command.Parameters.AddWithValue("@prefix", prefix + "%");
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read()) used.Add(reader.GetString(0));
            // used.Count + 1 distinct candidates are tried, one more than the number of used
            // numbers, so at least one candidate is always free.
            for (int i = 1; i <= used.Count + 1; i++)
            {
                var candidate = prefix + i.ToString("D4", CultureInfo.InvariantCulture);
                if (!used.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("Nie udało się nadać numeru noty.");
        }
        /// <summary>
        /// Lists notes newest first with their position count and deposit totals. The LEFT JOIN
        /// keeps notes without positions, which get a count of 0 and totals of 0. Each total sums
        /// quantity times unit deposit separately for 'Wydane' and 'Zwrócone' positions; any other
        /// operation value counts in neither. DataWystawienia is "yyyy-MM-dd" text, so text order
        /// is date order.
        /// </summary>
        public List<NotaOpakowaniowaListaItem> GetPackagingNotes()
        {
            using var connection = new SqliteConnection(ConnectionString); connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT n.Id,n.Numer,n.DataWystawienia,n.NumerFaktury,n.OdbiorcaNazwa,n.OdbiorcaNip,
                COUNT(p.Id),
                COALESCE(SUM(CASE WHEN p.RodzajOperacji='Wydane' THEN p.Ilosc*p.KaucjaJednostkowa ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN p.RodzajOperacji='Zwrócone' THEN p.Ilosc*p.KaucjaJednostkowa ELSE 0 END),0)
                FROM NotyOpakowaniowe n LEFT JOIN PozycjeNotOpakowaniowych p ON p.NotaId=n.Id
                GROUP BY n.Id ORDER BY n.DataWystawienia DESC,n.Id DESC";
            var result = new List<NotaOpakowaniowaListaItem>();
            using var reader = command.ExecuteReader();
            // The sums come back from SQLite as REAL, so they are read as double and converted to
            // decimal.
            while (reader.Read())
                result.Add(new NotaOpakowaniowaListaItem
                {
                    Id = reader.GetInt64(0), Numer = reader.GetString(1),
                    DataWystawienia = DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    NumerFaktury = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    OdbiorcaNazwa = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    OdbiorcaNip = reader.IsDBNull(5) ? "" : reader.GetString(5), LiczbaPozycji = reader.GetInt32(6),
                    RazemWydano = Convert.ToDecimal(reader.GetDouble(7)), RazemZwrocono = Convert.ToDecimal(reader.GetDouble(8))
                });
            return result;
        }

        /// <summary>
        /// Builds the lowest unused invoice number for a pattern. {NR} is replaced by 1, 2, 3 and
        /// so on, and {MM} and {YYYY} come from the issue date; the tokens are matched ignoring
        /// case. Stored numbers are compared ignoring case, and gaps are filled. Example: pattern
        /// "FV/{NR}/{MM}/{YYYY}" with a March date and "FV/1/03/&lt;year&gt;" already taken yields
        /// "FV/2/03/&lt;year&gt;".
        /// </summary>
        public string GetNextInvoiceNumber(string pattern,DateTime issueDate)
        {
            // The pattern is first normalized by AppSettings.NormalizeInvoiceNumberPattern, and
            // only the normalized form is expanded.
            var effectivePattern=PrinoNex.Models.AppSettings.NormalizeInvoiceNumberPattern(pattern);
            using var connection=new SqliteConnection(ConnectionString);
            connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText="SELECT Numer FROM Faktury";
            var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using(var reader=command.ExecuteReader())
                while(reader.Read()) used.Add(reader.GetString(0));
            // Candidates differ only through {NR}. With it present, the used.Count + 1 candidates
            // are distinct and one is always free. If the normalized pattern lacks {NR}, every
            // candidate is the same string, and an already used number leads to the exception
            // below.
            for(int candidate=1;candidate<=used.Count+1;candidate++)
            {
                var number=effectivePattern
                    .Replace("{NR}",candidate.ToString(CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase)
                    .Replace("{MM}",issueDate.ToString("MM",CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase)
                    .Replace("{YYYY}",issueDate.ToString("yyyy",CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase);
                if(!used.Contains(number)) return number;
            }
            throw new InvalidOperationException("Nie udało się wyznaczyć kolejnego numeru faktury.");
        }
    }

}

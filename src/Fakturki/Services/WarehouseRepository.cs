/*
 * Keeps a SQLite warehouse ledger in the active company database: products, purchase receipts,
 * stock movements, warehouse documents and a per-invoice switch that says whether a sale moves
 * stock. The constructor creates or extends the schema once and, on first run against the default
 * database, backs the file up before the warehouse tables appear. Every write (receipts, sales,
 * corrections, manual movements, cancellations) runs in one transaction, ties its movements to a
 * document through EnsureWarehouseDocument and ends with RecalculateMovingAverageCosts for the
 * products it touched, so outgoing movements always carry the current moving-average cost.
 * Cancelling a document only sets its status to 'Anulowany'. Stock, value and report queries skip
 * movements under such documents, and movements without a document count as active.
 */
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;

namespace Fakturki.Services;

/// <summary>
/// Each public method opens its own connection through Open and disposes it before returning, so an
/// instance keeps no open connection between calls.
/// </summary>
public sealed class WarehouseRepository
{
    /// <summary>
    /// Built once in the constructor. Open makes a new connection from it for every call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// A null or blank path selects the active company database. Only that default case triggers
    /// the pre-migration backup.
    /// </summary>
    public WarehouseRepository(string? databasePath = null)
    {
        // This has to be evaluated before the ??= below fills in the path, because afterwards the
        // argument no longer shows that the caller passed nothing.
        var createMigrationBackup = string.IsNullOrWhiteSpace(databasePath);
        databasePath ??= PrinoNex.Models.CompanyManager.ActiveDatabasePath;
        _connectionString = $"Data Source={databasePath}";
        // The backup runs before Initialize. The copy therefore holds the database as it was
        // before any warehouse table or column was added.
        if (createMigrationBackup)
            CreateWarehouseMigrationBackup(databasePath);
        Initialize();
    }

    /// <summary>
    /// Does nothing if the file does not exist yet or if MagazynProdukty is already there, so the
    /// backup is taken at most once per database: on the first start that will create the warehouse
    /// tables.
    /// </summary>
    private static void CreateWarehouseMigrationBackup(string databasePath)
    {
        if (!File.Exists(databasePath))
            return;

        // Read-only connection used only for the existence check. The copy below uses its own
        // read-only connection.
        using var source = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
        source.Open();
        using var check = source.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='MagazynProdukty';";
        var already = Convert.ToInt64(check.ExecuteScalar());
        if (already > 0)
            return;

        Directory.CreateDirectory(PrinoNex.Models.CompanyManager.ActiveBackupFolder);
        // The file name gets a millisecond timestamp, so repeated backups in the same folder do
        // not overwrite each other.
        var backupPath = Path.Combine(PrinoNex.Models.CompanyManager.ActiveBackupFolder,
            $"faktury_przed_wlaczeniem_magazynu_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");
        using var backupSource = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
        using var target = new SqliteConnection($"Data Source={backupPath}");
        backupSource.Open();
        target.Open();
        // Microsoft.Data.Sqlite's BackupDatabase copies the whole source database into the new
        // target file.
        backupSource.BackupDatabase(target);
    }

    /// <summary>
    /// Brings the schema up to date and is safe to repeat on every start. Tables and indexes use IF
    /// NOT EXISTS, columns go through EnsureColumn, and the data migration only touches movements
    /// that have no DokumentMagazynowyId yet.
    /// </summary>
    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The partial unique index on Sku applies only to non-blank values. Any number of products
        // may keep an empty Sku, but two products cannot share a real one. MagazynPrzyjecia is
        // unique per (TypZrodla, KluczZrodla), so one source document maps to one receipt header.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS MagazynProdukty (
 Id INTEGER PRIMARY KEY AUTOINCREMENT, Sku TEXT NOT NULL DEFAULT '', Nazwa TEXT NOT NULL,
 Jednostka TEXT NOT NULL DEFAULT 'szt', Aktywny INTEGER NOT NULL DEFAULT 1, DataUtworzenia TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS UX_MagazynProdukty_Sku ON MagazynProdukty(Sku) WHERE TRIM(Sku) <> '';
CREATE TABLE IF NOT EXISTS MagazynPrzyjecia (
 Id INTEGER PRIMARY KEY AUTOINCREMENT, TypZrodla TEXT NOT NULL, KluczZrodla TEXT NOT NULL,
 NumerDokumentu TEXT NOT NULL, DataDokumentu TEXT NOT NULL, DostawcaNazwa TEXT NOT NULL DEFAULT '',
 DostawcaNip TEXT NOT NULL DEFAULT '', DostawcaAdres TEXT NOT NULL DEFAULT '', DataUtworzenia TEXT NOT NULL,
 UNIQUE(TypZrodla, KluczZrodla));
CREATE TABLE IF NOT EXISTS MagazynRuchy (
 Id INTEGER PRIMARY KEY AUTOINCREMENT, ProduktId INTEGER NOT NULL, PrzyjecieId INTEGER,
 Typ TEXT NOT NULL, Ilosc REAL NOT NULL, CenaNetto REAL NOT NULL DEFAULT 0,
 DataRuchu TEXT NOT NULL, Opis TEXT NOT NULL DEFAULT '', ZrodloPozycjaId TEXT NOT NULL DEFAULT '', IloscZrodlowa REAL NOT NULL DEFAULT 0,
 FOREIGN KEY(ProduktId) REFERENCES MagazynProdukty(Id), FOREIGN KEY(PrzyjecieId) REFERENCES MagazynPrzyjecia(Id));
CREATE INDEX IF NOT EXISTS IX_MagazynRuchy_Produkt ON MagazynRuchy(ProduktId, DataRuchu);
""";
        command.ExecuteNonQuery();
        // Columns added after the first schema. The CREATE TABLE above does not create them on
        // older databases, so each is added here when missing, and the migration below depends on
        // them existing.
        EnsureColumn(connection, "MagazynRuchy", "ZrodloPozycjaId", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "MagazynRuchy", "IloscZrodlowa", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(connection, "MagazynRuchy", "FakturaSprzedazyId", "INTEGER");
        EnsureColumn(connection, "MagazynRuchy", "NumerDokumentuSprzedazy", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "MagazynRuchy", "CenaSprzedazyNetto", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(connection, "MagazynRuchy", "DokumentMagazynowyId", "INTEGER");
        using var document = connection.CreateCommand();
        // The unique index on documents is dropped and recreated on each start, so its definition
        // always matches this text. It allows only one non-cancelled document per (TypZrodla,
        // IdZrodla), ignores blank sources, and lets cancelled documents pile up under the same
        // source.
        document.CommandText = """
CREATE TABLE IF NOT EXISTS MagazynDokumenty(Id INTEGER PRIMARY KEY AUTOINCREMENT,Typ TEXT NOT NULL,Numer TEXT NOT NULL,DataDokumentu TEXT NOT NULL,
TypZrodla TEXT NOT NULL DEFAULT '',IdZrodla TEXT NOT NULL DEFAULT '',NumerZrodla TEXT NOT NULL DEFAULT '',KontrahentNazwa TEXT NOT NULL DEFAULT '',KontrahentNip TEXT NOT NULL DEFAULT '',Opis TEXT NOT NULL DEFAULT '',Status TEXT NOT NULL DEFAULT 'Aktywny',DataUtworzenia TEXT NOT NULL);
DROP INDEX IF EXISTS UX_MagazynDokumenty_Zrodlo;
CREATE UNIQUE INDEX IF NOT EXISTS UX_MagazynDokumenty_Zrodlo ON MagazynDokumenty(TypZrodla,IdZrodla) WHERE TRIM(TypZrodla)<>'' AND TRIM(IdZrodla)<>'' AND Status<>'Anulowany';
CREATE TABLE IF NOT EXISTS MagazynUstawieniaSprzedazy(FakturaId INTEGER PRIMARY KEY,CzySkutekMagazynowy INTEGER NOT NULL DEFAULT 0);
""";
        document.ExecuteNonQuery();
        EnsureColumn(connection, "MagazynDokumenty", "DataAnulowania", "TEXT");
        EnsureColumn(connection, "MagazynDokumenty", "PowodAnulowania", "TEXT NOT NULL DEFAULT ''");
        using var migrate = connection.CreateCommand();
        // Gives older movements documents. PZ documents are made for receipts that still have
        // unlinked movements. WZ documents are made per sale invoice, dated at its earliest
        // movement. Sale invoices that already have WZ movements get CzySkutekMagazynowy=1. Each
        // loose manual movement gets its own document: PZ-R becomes PW, RW stays RW, K+ and K-
        // become INW. Every INSERT OR IGNORE relies on the partial unique index, so a source that
        // already has an active document is skipped. Each following UPDATE then links the
        // movements to that document.
        migrate.CommandText = """
INSERT OR IGNORE INTO MagazynDokumenty(Typ,Numer,DataDokumentu,TypZrodla,IdZrodla,NumerZrodla,KontrahentNazwa,KontrahentNip,Opis,DataUtworzenia)
SELECT 'PZ','PZ/ARCH/'||p.Id,p.DataDokumentu,p.TypZrodla,p.KluczZrodla,p.NumerDokumentu,p.DostawcaNazwa,p.DostawcaNip,'Dokument przeniesiony z dotychczasowej historii',p.DataUtworzenia FROM MagazynPrzyjecia p WHERE EXISTS(SELECT 1 FROM MagazynRuchy r WHERE r.PrzyjecieId=p.Id AND r.DokumentMagazynowyId IS NULL);
UPDATE MagazynRuchy SET DokumentMagazynowyId=(SELECT d.Id FROM MagazynPrzyjecia p JOIN MagazynDokumenty d ON d.TypZrodla=p.TypZrodla AND d.IdZrodla=p.KluczZrodla WHERE p.Id=MagazynRuchy.PrzyjecieId) WHERE DokumentMagazynowyId IS NULL AND PrzyjecieId IS NOT NULL;
INSERT OR IGNORE INTO MagazynDokumenty(Typ,Numer,DataDokumentu,TypZrodla,IdZrodla,NumerZrodla,Opis,DataUtworzenia)
SELECT 'WZ','WZ/ARCH/'||FakturaSprzedazyId,MIN(DataRuchu),'FakturaSprzedazy',CAST(FakturaSprzedazyId AS TEXT),MAX(NumerDokumentuSprzedazy),'Dokument przeniesiony z dotychczasowej historii',MIN(DataRuchu) FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId IS NOT NULL GROUP BY FakturaSprzedazyId;
UPDATE MagazynRuchy SET DokumentMagazynowyId=(SELECT d.Id FROM MagazynDokumenty d WHERE d.TypZrodla='FakturaSprzedazy' AND d.IdZrodla=CAST(MagazynRuchy.FakturaSprzedazyId AS TEXT)) WHERE DokumentMagazynowyId IS NULL AND Typ='WZ' AND FakturaSprzedazyId IS NOT NULL;
INSERT OR IGNORE INTO MagazynUstawieniaSprzedazy(FakturaId,CzySkutekMagazynowy) SELECT DISTINCT FakturaSprzedazyId,1 FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId IS NOT NULL;
INSERT OR IGNORE INTO MagazynDokumenty(Typ,Numer,DataDokumentu,TypZrodla,IdZrodla,Opis,DataUtworzenia)
SELECT CASE WHEN Typ='PZ-R' THEN 'PW' WHEN Typ='RW' THEN 'RW' ELSE 'INW' END,(CASE WHEN Typ='PZ-R' THEN 'PW' WHEN Typ='RW' THEN 'RW' ELSE 'INW' END)||'/ARCH/'||Id,DataRuchu,'RuchArchiwalny',CAST(Id AS TEXT),Opis,DataRuchu FROM MagazynRuchy WHERE DokumentMagazynowyId IS NULL AND Typ IN ('PZ-R','RW','K+','K-');
UPDATE MagazynRuchy SET DokumentMagazynowyId=(SELECT d.Id FROM MagazynDokumenty d WHERE d.TypZrodla='RuchArchiwalny' AND d.IdZrodla=CAST(MagazynRuchy.Id AS TEXT)) WHERE DokumentMagazynowyId IS NULL AND Typ IN ('PZ-R','RW','K+','K-');
""";
        migrate.ExecuteNonQuery();
        using var fillHistoryContractors = connection.CreateCommand();
        // Fills contractor name and NIP on sale and correction documents from the Faktury row
        // whose Id matches IdZrodla. This runs only when either value is blank, and then both are
        // rewritten. COALESCE keeps the stored value when no invoice matches.
        fillHistoryContractors.CommandText = """
UPDATE MagazynDokumenty SET
KontrahentNazwa=COALESCE((SELECT f.NabywcaNazwa FROM Faktury f WHERE CAST(f.Id AS TEXT)=MagazynDokumenty.IdZrodla),KontrahentNazwa),
KontrahentNip=COALESCE((SELECT f.NabywcaNip FROM Faktury f WHERE CAST(f.Id AS TEXT)=MagazynDokumenty.IdZrodla),KontrahentNip)
WHERE TypZrodla IN ('FakturaSprzedazy','FakturaKorekta') AND (TRIM(KontrahentNazwa)='' OR TRIM(KontrahentNip)='');
""";
        fillHistoryContractors.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        using var info = connection.CreateCommand();
        info.CommandText = $"PRAGMA table_info({table});";
        using var reader = info.ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        // The reader is closed before the ALTER runs on the same connection.
        reader.Close();
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// True only when the source already has at least one PZ movement under a document that is not
    /// cancelled. A receipt header whose movements were all cancelled counts as not imported, which
    /// allows a fresh import.
    /// </summary>
    public bool HasImported(string sourceType, string sourceKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM MagazynRuchy r
JOIN MagazynPrzyjecia p ON p.Id=r.PrzyjecieId
LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId
WHERE p.TypZrodla=@t AND p.KluczZrodla=@k AND r.Typ='PZ' AND COALESCE(d.Status,'Aktywny')<>'Anulowany');
""";
        command.Parameters.AddWithValue("@t", sourceType);
        command.Parameters.AddWithValue("@k", sourceKey);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Looks only at documents, not movements. Null arguments become empty strings, and those match
    /// only documents that have a blank source.
    /// </summary>
    public bool HasActiveSourceDocument(string sourceType, string sourceKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """SELECT EXISTS(SELECT 1 FROM MagazynDokumenty WHERE TypZrodla=@type AND IdZrodla=@key AND Status<>'Anulowany');""";
        command.Parameters.AddWithValue("@type", sourceType ?? string.Empty);
        command.Parameters.AddWithValue("@key", sourceKey ?? string.Empty);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Imports the chosen lines of one purchase document as PZ movements. If anything throws, the
    /// transaction is disposed without Commit and nothing is written: no manual cost, no header, no
    /// document and no movement.
    /// </summary>
    public void ImportReceipt(WarehouseReceiptSource source, IEnumerable<WarehouseImportLine> lines, bool addManualPurchaseToCosts = false, IEnumerable<WarehouseImportLine>? manualCostLines = null)
    {
        // A line is taken only if it is marked Include, has a positive quantity and has a product
        // name. If none qualify, the method stops before opening a connection.
        var selected = lines.Where(x => x.Include && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.ProductName)).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("Wybierz co najmniej jedną prawidłową pozycję.");

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var changedProducts = new HashSet<long>();
        // A manual cost is written only for sources typed exactly 'ManualPurchase'. It runs in the
        // same transaction, so it rolls back together with the stock import. The cost lines
        // default to the selected lines, filtered again by Include.
        if (addManualPurchaseToCosts)
        {
            if (!string.Equals(source.SourceType, "ManualPurchase", StringComparison.Ordinal))
                throw new InvalidOperationException("Tylko zakup wprowadzony spoza KSeF może zostać zapisany jako ręczny koszt.");
            Fakturki.Data.Database.InsertManualPurchaseCost(connection, transaction, source,
                (manualCostLines ?? selected).Where(x => x.Include).ToList());
        }
        // The receipt header is reused when the same (SourceType, SourceKey) was imported before.
        // A second, partial import adds movements under the old header, and the unique constraint
        // on the table would reject a second insert anyway.
        long receiptId;
        using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = "SELECT Id FROM MagazynPrzyjecia WHERE TypZrodla=@t AND KluczZrodla=@k;";
            existing.Parameters.AddWithValue("@t", source.SourceType);
            existing.Parameters.AddWithValue("@k", source.SourceKey);
            var id = existing.ExecuteScalar();
            receiptId = id is null ? 0 : Convert.ToInt64(id);
        }
        if (receiptId == 0)
        {
            using var receipt = connection.CreateCommand();
            receipt.Transaction = transaction;
            receipt.CommandText = """
INSERT INTO MagazynPrzyjecia
(TypZrodla,KluczZrodla,NumerDokumentu,DataDokumentu,DostawcaNazwa,DostawcaNip,DostawcaAdres,DataUtworzenia)
VALUES(@t,@k,@n,@d,@sn,@si,@sa,@now); SELECT last_insert_rowid();
""";
            receipt.Parameters.AddWithValue("@t", source.SourceType);
            receipt.Parameters.AddWithValue("@k", source.SourceKey);
            receipt.Parameters.AddWithValue("@n", source.DocumentNumber);
            receipt.Parameters.AddWithValue("@d", source.DocumentDate.ToString("yyyy-MM-dd"));
            receipt.Parameters.AddWithValue("@sn", source.SupplierName);
            receipt.Parameters.AddWithValue("@si", source.SupplierNip);
            receipt.Parameters.AddWithValue("@sa", source.SupplierAddress);
            receipt.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
            receiptId = Convert.ToInt64(receipt.ExecuteScalar());
        }

        // Returns the active PZ document for this source, or reactivates it, or creates one, so
        // repeated imports of the same invoice share one document.
        var purchaseDocumentId = EnsureWarehouseDocument(connection, transaction, "PZ", source.DocumentDate,
            source.SourceType, source.SourceKey, source.DocumentNumber, source.SupplierName, source.SupplierNip,
            "Przyjęcie z " + source.DocumentNumber);
        foreach (var line in selected)
        {
            // Lines are matched to earlier imports by SourceLineKey. When that is blank, the
            // trimmed SourceName is used instead. The same key is written to ZrodloPozycjaId below
            // and later read by GetImportedQuantities.
            var lineKey = string.IsNullOrWhiteSpace(line.SourceLineKey) ? line.SourceName.Trim() : line.SourceLineKey.Trim();
            using (var validate = connection.CreateCommand())
            {
                validate.Transaction = transaction;
                validate.CommandText = """
SELECT COALESCE(SUM(r.Ilosc),0) FROM MagazynRuchy r LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE r.PrzyjecieId=@r AND r.ZrodloPozycjaId=@k AND r.Typ='PZ' AND COALESCE(d.Status,'Aktywny')<>'Anulowany';
""";
                validate.Parameters.AddWithValue("@r", receiptId);
                validate.Parameters.AddWithValue("@k", lineKey);
                // Stops the total received per source line from going above the invoice quantity,
                // counting only non-cancelled PZ movements. Example: OriginalQuantity 10, already
                // 6, Quantity 5 gives 11 > 10.000001, so the import throws and reports 4 left. The
                // 0.000001 tolerance absorbs decimal noise. When OriginalQuantity is 0, the line's
                // own Quantity is the limit.
                var already = Convert.ToDecimal(validate.ExecuteScalar(), CultureInfo.InvariantCulture);
                var available = line.OriginalQuantity > 0 ? line.OriginalQuantity : line.Quantity;
                if (already + line.Quantity > available + 0.000001m)
                    throw new InvalidOperationException($"Pozycja „{line.SourceName}” przekracza ilość z faktury. Pozostało do przyjęcia: {Math.Max(0, available - already):0.####}.");
            }
            // Every product touched is collected so that its moving average is rebuilt once at the
            // end.
            var productId = FindOrCreateProduct(connection, transaction, line);
            changedProducts.Add(productId);
            // Creates or attaches a catalog entry for the product when the KatalogPozycji table
            // exists. The line's VAT rate is used only when a new entry is inserted.
            EnsureCatalogLink(connection, transaction, productId, line.VatRate);
            using var move = connection.CreateCommand();
            move.Transaction = transaction;
            move.CommandText = """
INSERT INTO MagazynRuchy(ProduktId,PrzyjecieId,DokumentMagazynowyId,Typ,Ilosc,CenaNetto,DataRuchu,Opis,ZrodloPozycjaId,IloscZrodlowa)
VALUES(@p,@r,@document,'PZ',@q,@c,@d,@o,@line,@original);
""";
            move.Parameters.AddWithValue("@p", productId);
            move.Parameters.AddWithValue("@r", receiptId);
            move.Parameters.AddWithValue("@document", purchaseDocumentId);
            move.Parameters.AddWithValue("@q", line.Quantity);
            move.Parameters.AddWithValue("@c", line.PurchasePriceNet);
            move.Parameters.AddWithValue("@d", source.DocumentDate.ToString("yyyy-MM-dd"));
            move.Parameters.AddWithValue("@o", source.DocumentNumber + " · " + source.SupplierName);
            move.Parameters.AddWithValue("@line", lineKey);
            // IloscZrodlowa keeps the invoice quantity with the same fallback as the limit check
            // above.
            move.Parameters.AddWithValue("@original", line.OriginalQuantity > 0 ? line.OriginalQuantity : line.Quantity);
            move.ExecuteNonQuery();
        }
        // Must run before Commit and after all inserts, so outgoing movements dated after these
        // receipts get revalued inside the same transaction.
        RecalculateMovingAverageCosts(connection, transaction, changedProducts);
        transaction.Commit();
    }

    /// <summary>
    /// Returns, per source line key, how much has been received from one source document in
    /// non-cancelled PZ movements. The dictionary ignores case, matching the NOCASE-style key
    /// handling elsewhere. Movements with a blank key are left out because they cannot be matched
    /// to a line.
    /// </summary>
    public Dictionary<string, decimal> GetImportedQuantities(string sourceType, string sourceKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT r.ZrodloPozycjaId,COALESCE(SUM(r.Ilosc),0) FROM MagazynRuchy r
JOIN MagazynPrzyjecia p ON p.Id=r.PrzyjecieId LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE p.TypZrodla=@t AND p.KluczZrodla=@k AND r.Typ='PZ' AND COALESCE(d.Status,'Aktywny')<>'Anulowany' AND TRIM(r.ZrodloPozycjaId)<>'' GROUP BY r.ZrodloPozycjaId;
""";
        command.Parameters.AddWithValue("@t", sourceType);
        command.Parameters.AddWithValue("@k", sourceKey);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) result[reader.GetString(0)] = reader.GetDecimal(1);
        return result;
    }

    /// <summary>
    /// Fills in line keys for movements imported without one. Each source line claims the earliest
    /// movement (lowest Id) of the same receipt whose key is blank and whose product name matches,
    /// ignoring case. Two lines with the same name therefore claim two different movements in Id
    /// order. It runs without a transaction, so each UPDATE is committed on its own.
    /// </summary>
    public void AssignLegacySourceLines(string sourceType, string sourceKey, IEnumerable<WarehouseImportLine> sourceLines)
    {
        using var connection = Open();
        foreach (var line in sourceLines)
        {
            var key = string.IsNullOrWhiteSpace(line.SourceLineKey) ? line.SourceName.Trim() : line.SourceLineKey.Trim();
            using var command = connection.CreateCommand();
            command.CommandText = """
UPDATE MagazynRuchy SET ZrodloPozycjaId=@key,IloscZrodlowa=@original WHERE Id=(
SELECT r.Id FROM MagazynRuchy r JOIN MagazynPrzyjecia p ON p.Id=r.PrzyjecieId JOIN MagazynProdukty mp ON mp.Id=r.ProduktId
WHERE p.TypZrodla=@t AND p.KluczZrodla=@k AND TRIM(r.ZrodloPozycjaId)='' AND mp.Nazwa=@name COLLATE NOCASE ORDER BY r.Id LIMIT 1);
""";
            command.Parameters.AddWithValue("@key", key);
            // OriginalQuantity is stored as given here, even when it is 0, unlike ImportReceipt,
            // which falls back to Quantity.
            command.Parameters.AddWithValue("@original", line.OriginalQuantity);
            command.Parameters.AddWithValue("@t", sourceType);
            command.Parameters.AddWithValue("@k", sourceKey);
            command.Parameters.AddWithValue("@name", line.ProductName.Trim());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Resolves the product for an import line in this order: an explicit WarehouseProductId that
    /// must still be active, then an active product with the same Sku ignoring case, and otherwise
    /// a new product.
    /// </summary>
    private static long FindOrCreateProduct(SqliteConnection connection, SqliteTransaction transaction, WarehouseImportLine line)
    {
        // An explicit id never falls back to SKU matching or creation. A missing or inactive
        // product aborts the whole import.
        if (line.WarehouseProductId is long existingId)
        {
            using var exact = connection.CreateCommand();
            exact.Transaction = transaction;
            exact.CommandText = "SELECT Id FROM MagazynProdukty WHERE Id=@id AND Aktywny=1;";
            exact.Parameters.AddWithValue("@id", existingId);
            if (exact.ExecuteScalar() is not null) return existingId;
            throw new InvalidOperationException("Wybrany produkt magazynowy już nie istnieje.");
        }
        if (!string.IsNullOrWhiteSpace(line.Sku))
        {
            using var find = connection.CreateCommand();
            find.Transaction = transaction;
            find.CommandText = "SELECT Id FROM MagazynProdukty WHERE Sku=@sku COLLATE NOCASE AND Aktywny=1;";
            find.Parameters.AddWithValue("@sku", line.Sku.Trim());
            var id = find.ExecuteScalar();
            if (id is not null) return Convert.ToInt64(id);
        }

        using var create = connection.CreateCommand();
        create.Transaction = transaction;
        create.CommandText = """
INSERT INTO MagazynProdukty(Sku,Nazwa,Jednostka,DataUtworzenia)
VALUES(@sku,@name,@unit,@now); SELECT last_insert_rowid();
""";
        // A blank SKU is stored as an empty string first. The partial unique index ignores that
        // value, so the insert cannot clash before the generated SKU is set below.
        create.Parameters.AddWithValue("@sku", line.Sku.Trim());
        create.Parameters.AddWithValue("@name", line.ProductName.Trim());
        create.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(line.Unit) ? "szt" : line.Unit.Trim());
        create.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
        var productId = Convert.ToInt64(create.ExecuteScalar());

        // Products created without a SKU get 'MAG-' plus the new Id padded to six digits, for
        // example Id 123 gives MAG-000123. This only works after the insert, because the Id comes
        // from last_insert_rowid.
        if (string.IsNullOrWhiteSpace(line.Sku))
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE MagazynProdukty SET Sku=@sku WHERE Id=@id;";
            update.Parameters.AddWithValue("@sku", $"MAG-{productId:000000}");
            update.Parameters.AddWithValue("@id", productId);
            update.ExecuteNonQuery();
        }
        return productId;
    }

    /// <summary>
    /// Catalog linking is optional. The method returns straight away when KatalogPozycji does not
    /// exist or when an entry already points at this product.
    /// </summary>
    private static void EnsureCatalogLink(SqliteConnection connection, SqliteTransaction transaction, long productId, decimal vatRate)
    {
        using var hasCatalog = connection.CreateCommand();
        hasCatalog.Transaction = transaction;
        hasCatalog.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='KatalogPozycji');";
        if (Convert.ToInt64(hasCatalog.ExecuteScalar()) == 0) return;

        using var exists = connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = "SELECT EXISTS(SELECT 1 FROM KatalogPozycji WHERE MagazynProduktId=@id);";
        exists.Parameters.AddWithValue("@id", productId);
        if (Convert.ToInt64(exists.ExecuteScalar()) != 0) return;

        string name, sku, unit;
        using (var product = connection.CreateCommand())
        {
            product.Transaction = transaction;
            product.CommandText = "SELECT Nazwa,Sku,Jednostka FROM MagazynProdukty WHERE Id=@id;";
            product.Parameters.AddWithValue("@id", productId);
            using var productReader = product.ExecuteReader();
            if (!productReader.Read()) return;
            name = productReader.GetString(0);
            sku = productReader.GetString(1);
            unit = productReader.GetString(2);
        }

        // First tries to adopt an existing catalog entry: the lowest-Id entry with the same name,
        // ignoring case, that has no warehouse link yet. It receives the product's SKU and unit. A
        // new entry is inserted only when nothing was updated.
        using var attach = connection.CreateCommand();
        attach.Transaction = transaction;
        attach.CommandText = """
UPDATE KatalogPozycji SET CzyMagazynowy=1,MagazynProduktId=@id,Sku=@sku,JednostkaMiary=@unit,DataModyfikacji=@now
WHERE Id=(SELECT Id FROM KatalogPozycji WHERE MagazynProduktId IS NULL AND Nazwa=@name COLLATE NOCASE ORDER BY Id LIMIT 1);
""";
        attach.Parameters.AddWithValue("@id", productId);
        attach.Parameters.AddWithValue("@sku", sku);
        attach.Parameters.AddWithValue("@unit", unit);
        attach.Parameters.AddWithValue("@name", name);
        attach.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        if (attach.ExecuteNonQuery() != 0) return;

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // The new catalog entry starts with a net price of 0 and the VAT rate passed in from the
        // import line.
        insert.CommandText = """
INSERT INTO KatalogPozycji(Nazwa,JednostkaMiary,CenaNetto,StawkaVat,DataModyfikacji,CzyMagazynowy,MagazynProduktId,Sku)
VALUES(@name,@unit,0,@vat,@now,1,@id,@sku);
""";
        insert.Parameters.AddWithValue("@name", name);
        insert.Parameters.AddWithValue("@unit", unit);
        insert.Parameters.AddWithValue("@vat", vatRate);
        insert.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("@id", productId);
        insert.Parameters.AddWithValue("@sku", sku);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves product master data. A positive productId updates that product only if it is still
    /// active. Anything else, including 0 and null, creates a new product. The summary is read back
    /// only after Commit, because GetProducts opens a new connection.
    /// </summary>
    public WarehouseProductSummary EnsureProduct(long? productId, string name, string sku, string unit)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Nazwa produktu jest wymagana.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        long id;
        if (productId is > 0)
        {
            id = productId.Value;
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE MagazynProdukty SET Nazwa=@name,Sku=@sku,Jednostka=@unit WHERE Id=@id AND Aktywny=1;";
            update.Parameters.AddWithValue("@name", name.Trim());
            // An empty SKU is stored as given on update. The 'MAG-' SKU is generated only on the
            // create path.
            update.Parameters.AddWithValue("@sku", sku.Trim());
            update.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(unit) ? "szt" : unit.Trim());
            update.Parameters.AddWithValue("@id", id);
            if (update.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("Wybrany produkt magazynowy już nie istnieje.");
        }
        else
        {
            using var create = connection.CreateCommand();
            create.Transaction = transaction;
            create.CommandText = """
INSERT INTO MagazynProdukty(Sku,Nazwa,Jednostka,DataUtworzenia)
VALUES(@sku,@name,@unit,@now); SELECT last_insert_rowid();
""";
            create.Parameters.AddWithValue("@sku", sku.Trim());
            create.Parameters.AddWithValue("@name", name.Trim());
            create.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(unit) ? "szt" : unit.Trim());
            create.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
            id = Convert.ToInt64(create.ExecuteScalar());
            if (string.IsNullOrWhiteSpace(sku))
            {
                using var fill = connection.CreateCommand();
                fill.Transaction = transaction;
                fill.CommandText = "UPDATE MagazynProdukty SET Sku=@sku WHERE Id=@id;";
                fill.Parameters.AddWithValue("@sku", $"MAG-{id:000000}");
                fill.Parameters.AddWithValue("@id", id);
                fill.ExecuteNonQuery();
            }
        }
        transaction.Commit();
        // Single always finds the row here: the update required Aktywny=1, and new products
        // default to active.
        return GetProducts().Single(x => x.Id == id);
    }

    /// <summary>
    /// Rebuilds the WZ movements for one sale invoice from its current lines. Running it again for
    /// the same invoice replaces the previous result instead of adding to it.
    /// </summary>
    public void SyncSale(long invoiceId, string invoiceNumber, DateTime saleDate, IEnumerable<PozycjaFaktury> lines, string buyerName = "", string buyerNip = "")
    {
        var items = lines.ToList();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var changedProducts = new HashSet<long>();

        // Products from the previous WZ movements are read before they are deleted. A product that
        // was removed from the invoice still gets its costs recalculated.
        using (var changed = connection.CreateCommand())
        {
            changed.Transaction = transaction;
            changed.CommandText = "SELECT DISTINCT ProduktId FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId=@id;";
            changed.Parameters.AddWithValue("@id", invoiceId);
            using var reader = changed.ExecuteReader();
            while (reader.Read()) changedProducts.Add(reader.GetInt64(0));
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            // Deletes the invoice's WZ movements but keeps those under cancelled documents, so
            // cancelled history survives. COALESCE turns a missing document id into 0, which never
            // matches a document Id.
            delete.CommandText = "DELETE FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId=@id AND COALESCE(DokumentMagazynowyId,0) NOT IN (SELECT Id FROM MagazynDokumenty WHERE Status='Anulowany');";
            delete.Parameters.AddWithValue("@id", invoiceId);
            delete.ExecuteNonQuery();
        }

        // Only lines linked to a warehouse product with a positive quantity move stock. Several
        // invoice lines for the same product become one movement.
        var grouped = items.Where(x => x.WarehouseProductId.HasValue && x.Ilosc > 0)
            .GroupBy(x => x.WarehouseProductId!.Value).ToList();
        // No document is created or reactivated when no line moves stock. Document id 0 is then
        // never used, because the loop below does not run.
        var documentId = grouped.Count == 0 ? 0 : EnsureWarehouseDocument(connection, transaction, "WZ", saleDate,
            "FakturaSprzedazy", invoiceId.ToString(CultureInfo.InvariantCulture), invoiceNumber, buyerName, buyerNip, "Wydanie do faktury " + invoiceNumber);
        foreach (var group in grouped)
        {
            var quantity = group.Sum(x => x.Ilosc);
            // Sale price is the quantity-weighted average net price. Example: 2 at 10 and 3 at 20
            // give (20 + 60) / 5 = 16.
            var sale = quantity == 0 ? 0 : group.Sum(x => x.Ilosc * x.CenaNettoDlaPrezentacji) / quantity;
            changedProducts.Add(group.Key);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO MagazynRuchy(ProduktId,DokumentMagazynowyId,Typ,Ilosc,CenaNetto,DataRuchu,Opis,FakturaSprzedazyId,NumerDokumentuSprzedazy,CenaSprzedazyNetto)
VALUES(@p,@document,'WZ',@q,@cost,@date,@description,@invoice,@number,@sale);
""";
            command.Parameters.AddWithValue("@p", group.Key);
            command.Parameters.AddWithValue("@q", quantity);
            // The cost is written as 0 and then replaced by RecalculateMovingAverageCosts before
            // Commit, because WZ is an outgoing type.
            command.Parameters.AddWithValue("@cost", 0m);
            command.Parameters.AddWithValue("@document", documentId);
            command.Parameters.AddWithValue("@date", saleDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@description", "Sprzedaż · " + invoiceNumber);
            command.Parameters.AddWithValue("@invoice", invoiceId);
            command.Parameters.AddWithValue("@number", invoiceNumber ?? string.Empty);
            command.Parameters.AddWithValue("@sale", sale);
            command.ExecuteNonQuery();
        }
        // When the invoice no longer moves stock, its active document is cancelled with a fixed
        // reason and its old movements stop counting.
        if (grouped.Count == 0)
        {
            using var cancel = connection.CreateCommand();
            cancel.Transaction = transaction;
            cancel.CommandText = "UPDATE MagazynDokumenty SET Status='Anulowany',DataAnulowania=@date,PowodAnulowania='Faktura nie ma pozycji magazynowych' WHERE TypZrodla='FakturaSprzedazy' AND IdZrodla=@id AND Status<>'Anulowany';";
            cancel.Parameters.AddWithValue("@date", DateTime.Now.ToString("O"));
            cancel.Parameters.AddWithValue("@id", invoiceId.ToString(CultureInfo.InvariantCulture));
            cancel.ExecuteNonQuery();
        }
        RecalculateMovingAverageCosts(connection, transaction, changedProducts);
        transaction.Commit();
    }

    /// <summary>
    /// Rebuilds the stock effect of a correction invoice. Every line whose quantity changed becomes
    /// one movement, stored under the correction's own id in FakturaSprzedazyId. Like SyncSale, the
    /// previous PZK and WZK movements are deleted first unless they belong to a cancelled document.
    /// </summary>
    public void SyncSaleCorrection(long correctionId, string correctionNumber, DateTime correctionDate, long originalInvoiceId, string originalInvoiceNumber, IEnumerable<PozycjaFaktury> lines, string buyerName = "", string buyerNip = "")
    {
        var items = lines.ToList();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var changed = new HashSet<long>();
        using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            query.CommandText = "SELECT DISTINCT ProduktId FROM MagazynRuchy WHERE Typ IN ('PZK','WZK') AND FakturaSprzedazyId=@id;";
            query.Parameters.AddWithValue("@id", correctionId);
            using var reader = query.ExecuteReader();
            while (reader.Read()) changed.Add(reader.GetInt64(0));
        }
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM MagazynRuchy WHERE Typ IN ('PZK','WZK') AND FakturaSprzedazyId=@id AND COALESCE(DokumentMagazynowyId,0) NOT IN (SELECT Id FROM MagazynDokumenty WHERE Status='Anulowany');";
            delete.Parameters.AddWithValue("@id", correctionId);
            delete.ExecuteNonQuery();
        }
        // Any change in quantity counts, with no grouping by product. Two corrected lines for one
        // product give two movements.
        var differences = items.Where(x => x.WarehouseProductId.HasValue && x.IloscPoKorekcie != x.IloscPrzedKorekta).ToList();
        var documentId = differences.Count == 0 ? 0 : EnsureWarehouseDocument(connection, transaction, "KOR", correctionDate,
            "FakturaKorekta", correctionId.ToString(CultureInfo.InvariantCulture), correctionNumber, buyerName, buyerNip,
            "Skutek magazynowy korekty " + correctionNumber + " do " + originalInvoiceNumber);
        foreach (var item in differences)
        {
            var productId = item.WarehouseProductId!.Value;
            var delta = item.IloscPoKorekcie - item.IloscPrzedKorekta;
            changed.Add(productId);
            decimal cost = 0;
            using (var original = connection.CreateCommand())
            {
                original.Transaction = transaction;
                // A returned quantity is valued at the cost of the latest WZ movement (highest Id)
                // of the original invoice for this product. It stays 0 when no such movement
                // exists.
                original.CommandText = "SELECT CenaNetto FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId=@invoice AND ProduktId=@product ORDER BY Id DESC LIMIT 1;";
                original.Parameters.AddWithValue("@invoice", originalInvoiceId);
                original.Parameters.AddWithValue("@product", productId);
                var result = original.ExecuteScalar();
                if (result is not null && result is not DBNull)
                    cost = Convert.ToDecimal(result, CultureInfo.InvariantCulture);
            }
            // Example: before 5, after 3 gives delta -2 and a PZK of 2, meaning goods come back
            // into stock. After 7 gives a WZK of 2 going out.
            var type = delta < 0 ? "PZK" : "WZK";
            var quantity = Math.Abs(delta);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO MagazynRuchy(ProduktId,DokumentMagazynowyId,Typ,Ilosc,CenaNetto,DataRuchu,Opis,FakturaSprzedazyId,NumerDokumentuSprzedazy,CenaSprzedazyNetto)
VALUES(@product,@document,@type,@quantity,@cost,@date,@description,@invoice,@number,@sale);
""";
            // For gross-priced lines, the net unit price is taken from the corrected line's net
            // value divided by the new quantity, rounded to 6 places. A new quantity of 0 or net
            // pricing uses CenaNettoPoKorekcie directly.
            var correctionSaleNet = item.CzyCenaBrutto && item.IloscPoKorekcie != 0
                ? Math.Round(item.WartoscNettoKorekty(false) / item.IloscPoKorekcie, 6, MidpointRounding.AwayFromZero)
                : item.CenaNettoPoKorekcie;
            command.Parameters.AddWithValue("@product", productId);
            command.Parameters.AddWithValue("@document", documentId);
            command.Parameters.AddWithValue("@type", type);
            command.Parameters.AddWithValue("@quantity", quantity);
            // PZK is incoming, so its cost stays as given during recalculation. A WZK gets 0 here
            // and is revalued by RecalculateMovingAverageCosts as an outgoing movement.
            command.Parameters.AddWithValue("@cost", type == "PZK" ? cost : 0);
            command.Parameters.AddWithValue("@date", correctionDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@description", "Korekta ilości · " + correctionNumber + " · do " + originalInvoiceNumber);
            command.Parameters.AddWithValue("@invoice", correctionId);
            command.Parameters.AddWithValue("@number", correctionNumber ?? string.Empty);
            command.Parameters.AddWithValue("@sale", correctionSaleNet);
            command.ExecuteNonQuery();
        }
        // A correction that changes no quantity cancels any document already made for it.
        if (differences.Count == 0)
        {
            using var cancel = connection.CreateCommand();
            cancel.Transaction = transaction;
            cancel.CommandText = "UPDATE MagazynDokumenty SET Status='Anulowany',DataAnulowania=@date,PowodAnulowania='Korekta nie zmienia ilości' WHERE TypZrodla='FakturaKorekta' AND IdZrodla=@id;";
            cancel.Parameters.AddWithValue("@date", DateTime.Now.ToString("O"));
            cancel.Parameters.AddWithValue("@id", correctionId.ToString(CultureInfo.InvariantCulture));
            cancel.ExecuteNonQuery();
        }
        RecalculateMovingAverageCosts(connection, transaction, changed);
        transaction.Commit();
    }

    /// <summary>
    /// Checks stock only for corrections that increase quantity, by turning each such line into a
    /// sale line of the difference. The correction's id is passed as the edited invoice, so its own
    /// existing WZK movements count as available again.
    /// </summary>
    public List<WarehouseStockShortage> GetCorrectionShortages(long correctionId, IEnumerable<PozycjaFaktury> lines)
    {
        var requested = lines.Where(x => x.IloscPoKorekcie > x.IloscPrzedKorekta)
            .Select(x => new PozycjaFaktury { Nazwa = x.Nazwa, JednostkaMiary = x.JednostkaMiary, WarehouseProductId = x.WarehouseProductId, Ilosc = x.IloscPoKorekcie - x.IloscPrzedKorekta })
            .ToList();
        return GetSaleShortages(requested, correctionId);
    }

    /// <summary>
    /// Reports each warehouse product whose requested quantity, summed over all lines, is more than
    /// its available stock. Lines without a product link or with a quantity of 0 or less are
    /// ignored.
    /// </summary>
    public List<WarehouseStockShortage> GetSaleShortages(IEnumerable<PozycjaFaktury> lines, long? editedInvoiceId = null)
    {
        var items = lines.Where(x => x.Ilosc > 0).ToList();
        using var connection = Open();
        var problems = new List<WarehouseStockShortage>();
        foreach (var group in items.Where(x => x.WarehouseProductId.HasValue).GroupBy(x => x.WarehouseProductId!.Value))
        {
            using var command = connection.CreateCommand();
            // Available stock is the net of all non-cancelled movements. The invoice being edited
            // has its own WZ/WZK quantity added back, so it is not checked against itself.
            // Example: stock 3 after this invoice took 5, and the edit now asks for 7: available
            // is 3 + 5 = 8, so there is no shortage.
            command.CommandText = """
SELECT p.Nazwa,p.Jednostka,
COALESCE(SUM(CASE WHEN COALESCE(d.Status,'Aktywny')='Anulowany' THEN 0 WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc ELSE -r.Ilosc END),0)+
COALESCE(SUM(CASE WHEN COALESCE(d.Status,'Aktywny')<>'Anulowany' AND r.Typ IN ('WZ','WZK') AND r.FakturaSprzedazyId=@invoice THEN r.Ilosc ELSE 0 END),0)
FROM MagazynProdukty p LEFT JOIN MagazynRuchy r ON r.ProduktId=p.Id LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE p.Id=@product GROUP BY p.Id;
""";
            // Without an edited invoice the parameter is NULL, and the comparison with NULL is
            // never true, so nothing is added back.
            command.Parameters.AddWithValue("@invoice", editedInvoiceId.HasValue ? editedInvoiceId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@product", group.Key);
            using var reader = command.ExecuteReader();
            // The query groups by product and returns no row for an unknown product id. Such a
            // product is skipped, not reported.
            if (!reader.Read()) continue;
            var available = reader.GetDecimal(2);
            var required = group.Sum(x => x.Ilosc);
            if (required > available)
                problems.Add(new WarehouseStockShortage { ProductName = reader.GetString(0), Unit = reader.GetString(1), Available = available, Required = required });
        }
        return problems;
    }

    /// <summary>
    /// Adds one manual movement. For 'receipt' and 'issue', value is a quantity. For 'correction',
    /// value is the target stock level. Any other operation string throws before anything is
    /// written.
    /// </summary>
    public void AddManualMovement(long productId, string operation, decimal value, decimal unitCost, string reason, DateTime movementDate)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Podaj powód operacji magazynowej.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        decimal stock, stockValueNet, averageCost;
        using (var current = connection.CreateCommand())
        {
            current.Transaction = transaction;
            // In one pass this reads current stock, its value at recorded costs, and the cost of
            // the latest incoming movement (highest Id), all without cancelled documents. That
            // last cost is used when stock is not positive.
            current.CommandText = """
SELECT
COALESCE(SUM(CASE WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc ELSE -r.Ilosc END),0),
COALESCE(SUM(CASE WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc*r.CenaNetto ELSE -r.Ilosc*r.CenaNetto END),0),
COALESCE((SELECT r2.CenaNetto FROM MagazynRuchy r2 LEFT JOIN MagazynDokumenty d2 ON d2.Id=r2.DokumentMagazynowyId WHERE r2.ProduktId=@id AND r2.Typ IN ('PZ','PZ-R','PZK','K+') AND COALESCE(d2.Status,'Aktywny')<>'Anulowany' ORDER BY r2.Id DESC LIMIT 1),0)
FROM MagazynRuchy r LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE r.ProduktId=@id AND COALESCE(d.Status,'Aktywny')<>'Anulowany';
""";
            current.Parameters.AddWithValue("@id", productId);
            using var reader = current.ExecuteReader(); reader.Read();
            stock = reader.GetDecimal(0); stockValueNet = reader.GetDecimal(1); averageCost = reader.GetDecimal(2);
        }
        string movementType;
        decimal quantity, cost;
        if (operation == "receipt")
        {
            if (value <= 0) throw new InvalidOperationException("Ilość przyjęcia musi być większa od zera.");
            // Manual receipts use the given unit cost, with a negative cost raised to 0.
            movementType = "PZ-R"; quantity = value; cost = Math.Max(0, unitCost);
        }
        else if (operation == "issue")
        {
            if (value <= 0) throw new InvalidOperationException("Ilość rozchodu musi być większa od zera.");
            // An issue cannot go below the current stock. Its cost is the average value per unit.
            // Example: stock 4 worth 30 gives 7.5.
            if (value > stock) throw new InvalidOperationException($"Brak wystarczającego stanu. Dostępne: {stock:0.####}.");
            movementType = "RW"; quantity = value; cost = stock > 0 ? Math.Max(0, stockValueNet / stock) : averageCost;
        }
        else if (operation == "correction")
        {
            // Example: stock 12 and a target of 10 give delta -2, so a K- of 2 at average cost. A
            // target of 15 gives a K+ of 3 at unitCost when positive, otherwise at average cost.
            var delta = value - stock;
            if (delta == 0) throw new InvalidOperationException("Nowy stan jest równy aktualnemu.");
            movementType = delta > 0 ? "K+" : "K-"; quantity = Math.Abs(delta);
            cost = delta > 0 ? (unitCost > 0 ? unitCost : (stock > 0 ? Math.Max(0, stockValueNet / stock) : averageCost))
                : (stock > 0 ? Math.Max(0, stockValueNet / stock) : averageCost);
        }
        else throw new InvalidOperationException("Nieznany rodzaj operacji magazynowej.");

        // receipt gives PW, issue gives RW and correction gives INW. The source is 'Ręczny' with a
        // new GUID, so every manual movement gets its own new document and never reuses another.
        var documentType = operation == "receipt" ? "PW" : operation == "issue" ? "RW" : "INW";
        var documentId = EnsureWarehouseDocument(connection, transaction, documentType, movementDate,
            "Ręczny", Guid.NewGuid().ToString("N"), string.Empty, string.Empty, string.Empty, reason.Trim());
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO MagazynRuchy(ProduktId,DokumentMagazynowyId,Typ,Ilosc,CenaNetto,DataRuchu,Opis) VALUES(@id,@document,@type,@quantity,@cost,@date,@reason);
""";
        command.Parameters.AddWithValue("@id", productId);
        command.Parameters.AddWithValue("@type", movementType);
        command.Parameters.AddWithValue("@quantity", quantity);
        command.Parameters.AddWithValue("@cost", cost);
        command.Parameters.AddWithValue("@document", documentId);
        command.Parameters.AddWithValue("@date", movementDate.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@reason", reason.Trim());
        command.ExecuteNonQuery();
        // The inserted cost is provisional for RW and K-. Recalculation revalues outgoing
        // movements by date order, which can change the cost if this movement is backdated.
        RecalculateMovingAverageCosts(connection, transaction, new[] { productId });
        transaction.Commit();
    }

    /// <summary>
    /// Turns off the stock effect of a sale by cancelling every document whose source is this
    /// invoice. The movements stay in the table but stop counting. Product ids are collected first,
    /// so their costs are rebuilt without these movements.
    /// </summary>
    public void RemoveSale(long invoiceId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var changed = new List<long>();
        using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            query.CommandText = "SELECT DISTINCT ProduktId FROM MagazynRuchy WHERE Typ='WZ' AND FakturaSprzedazyId=@id;";
            query.Parameters.AddWithValue("@id", invoiceId);
            using var reader = query.ExecuteReader();
            while (reader.Read()) changed.Add(reader.GetInt64(0));
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE MagazynDokumenty SET Status='Anulowany',DataAnulowania=@now,PowodAnulowania='Wyłączono skutek magazynowy faktury' WHERE TypZrodla='FakturaSprzedazy' AND IdZrodla=@id;";
        command.Parameters.AddWithValue("@id", invoiceId.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
        command.ExecuteNonQuery();
        RecalculateMovingAverageCosts(connection, transaction, changed);
        transaction.Commit();
    }

    /// <summary>
    /// Cancels any document that does not come from a sale invoice, after checking that removing
    /// its movements would not drive any product's running stock below zero at any later point.
    /// Sale documents must be withdrawn through RemoveSale instead.
    /// </summary>
    public void CancelDocument(long documentId, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Podaj powód anulowania dokumentu.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        string status, sourceType, sourceId;
        using (var query = connection.CreateCommand())
        {
            query.Transaction = transaction;
            query.CommandText = "SELECT Status,TypZrodla,IdZrodla FROM MagazynDokumenty WHERE Id=@id;";
            query.Parameters.AddWithValue("@id", documentId);
            using var reader = query.ExecuteReader();
            if (!reader.Read()) throw new InvalidOperationException("Nie znaleziono dokumentu magazynowego.");
            status = reader.GetString(0); sourceType = reader.GetString(1); sourceId = reader.GetString(2);
        }
        if (string.Equals(status, "Anulowany", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Ten dokument jest już anulowany.");
        if (string.Equals(sourceType, "FakturaSprzedazy", StringComparison.Ordinal))
            throw new InvalidOperationException("Ten WZ pochodzi z faktury. Wycofaj skutek magazynowy na liście Sprzedaż.");

        // Products are collected before the status changes, while the movements are still easy to
        // find by document id.
        var changed = new List<long>();
        using (var products = connection.CreateCommand())
        {
            products.Transaction = transaction;
            products.CommandText = "SELECT DISTINCT ProduktId FROM MagazynRuchy WHERE DokumentMagazynowyId=@id;";
            products.Parameters.AddWithValue("@id", documentId);
            using var reader = products.ExecuteReader();
            while (reader.Read()) changed.Add(reader.GetInt64(0));
        }

        // This check comes before the status update. If it throws, the transaction is rolled back
        // on dispose and the document stays active.
        ValidateStockAfterCancellation(connection, transaction, documentId, changed);

        using (var cancel = connection.CreateCommand())
        {
            cancel.Transaction = transaction;
            cancel.CommandText = "UPDATE MagazynDokumenty SET Status='Anulowany',DataAnulowania=@date,PowodAnulowania=@reason WHERE Id=@id;";
            cancel.Parameters.AddWithValue("@date", DateTime.Now.ToString("O"));
            cancel.Parameters.AddWithValue("@reason", reason.Trim());
            cancel.Parameters.AddWithValue("@id", documentId);
            cancel.ExecuteNonQuery();
        }
        if (string.Equals(sourceType, "FakturaSprzedazy", StringComparison.Ordinal) && long.TryParse(sourceId, out var sourceInvoiceId))
        {
            using var sale = connection.CreateCommand();
            sale.Transaction = transaction;
            sale.CommandText = "INSERT INTO MagazynUstawieniaSprzedazy(FakturaId,CzySkutekMagazynowy) VALUES(@id,0) ON CONFLICT(FakturaId) DO UPDATE SET CzySkutekMagazynowy=0;";
            sale.Parameters.AddWithValue("@id", sourceInvoiceId);
            sale.ExecuteNonQuery();
        }
        RecalculateMovingAverageCosts(connection, transaction, changed);
        transaction.Commit();
    }

    /// <summary>
    /// Replays each product's non-cancelled movements in date and Id order, leaving out the
    /// document being cancelled, and throws at the first point where running stock falls below
    /// -0.000001. The message names the product and the date of the movement that would go
    /// negative.
    /// </summary>
    private static void ValidateStockAfterCancellation(SqliteConnection connection, SqliteTransaction transaction,
        long cancelledDocumentId, IEnumerable<long> productIds)
    {
        foreach (var productId in productIds.Distinct())
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT p.Nazwa,r.Typ,r.Ilosc,r.DataRuchu FROM MagazynRuchy r
JOIN MagazynProdukty p ON p.Id=r.ProduktId LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId
WHERE r.ProduktId=@product AND r.DokumentMagazynowyId<>@cancelled AND COALESCE(d.Status,'Aktywny')<>'Anulowany'
ORDER BY date(r.DataRuchu),r.Id;
""";
            command.Parameters.AddWithValue("@product", productId);
            command.Parameters.AddWithValue("@cancelled", cancelledDocumentId);
            using var reader = command.ExecuteReader();
            decimal stock = 0;
            var productName = "Produkt";
            while (reader.Read())
            {
                productName = reader.GetString(0);
                var type = reader.GetString(1);
                var quantity = reader.GetDecimal(2);
                stock += type is "PZ" or "PZ-R" or "PZK" or "K+" ? quantity : -quantity;
                if (stock < -0.000001m)
                {
                    var date = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                    throw new InvalidOperationException($"Nie można anulować dokumentu. Po jego wycofaniu produkt „{productName}” miałby stan ujemny ({stock:0.####}) przy późniejszym ruchu z {date}. Najpierw skoryguj lub anuluj ten rozchód.");
                }
            }
        }
    }

    /// <summary>
    /// Upserts the per-invoice switch. excluded.CzySkutekMagazynowy takes the new value when a row
    /// already exists.
    /// </summary>
    public void SetSaleEffect(long invoiceId, bool enabled)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO MagazynUstawieniaSprzedazy(FakturaId,CzySkutekMagazynowy) VALUES(@id,@enabled) ON CONFLICT(FakturaId) DO UPDATE SET CzySkutekMagazynowy=excluded.CzySkutekMagazynowy;";
        command.Parameters.AddWithValue("@id", invoiceId);
        command.Parameters.AddWithValue("@enabled", enabled ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An explicit setting wins. Without one, the invoice counts as moving stock if it has any WZ
    /// movements. That covers invoices from before the setting table was filled.
    /// </summary>
    public bool GetSaleEffect(long invoiceId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT CzySkutekMagazynowy FROM MagazynUstawieniaSprzedazy WHERE FakturaId=@id;";
        command.Parameters.AddWithValue("@id", invoiceId);
        var result = command.ExecuteScalar();
        if (result is not null) return Convert.ToInt64(result) != 0;
        using var old = connection.CreateCommand();
        old.CommandText = "SELECT EXISTS(SELECT 1 FROM MagazynRuchy WHERE FakturaSprzedazyId=@id AND Typ='WZ');";
        old.Parameters.AddWithValue("@id", invoiceId);
        return Convert.ToInt64(old.ExecuteScalar()) != 0;
    }
    /// <summary>
    /// Replays each product's non-cancelled movements in date order, then by Id, and rewrites the
    /// cost of every outgoing movement to the moving average at that moment. Incoming types (PZ,
    /// PZ-R, PZK, K+) keep their own cost. Example: receive 10 at 5, then 10 at 7, giving stock 20
    /// worth 120. An issue of 5 is costed at 6, leaving 15 worth 90.
    /// </summary>
    private static void RecalculateMovingAverageCosts(SqliteConnection connection, SqliteTransaction transaction, IEnumerable<long> productIds)
    {
        foreach (var productId in productIds.Distinct())
        {
            using var select = connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = """
SELECT r.Id,r.Typ,r.Ilosc,r.CenaNetto FROM MagazynRuchy r LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE r.ProduktId=@id AND COALESCE(d.Status,'Aktywny')<>'Anulowany' ORDER BY date(r.DataRuchu),r.Id;
""";
            select.Parameters.AddWithValue("@id", productId);
            using var reader = select.ExecuteReader();
            // All rows are read into memory and the reader is closed before any UPDATE runs on the
            // same connection.
            var rows = new List<(long Id, string Type, decimal Quantity, decimal Cost)>();
            while (reader.Read())
                rows.Add((reader.GetInt64(0), reader.GetString(1), reader.GetDecimal(2), reader.GetDecimal(3)));
            reader.Close();

            decimal stock = 0, value = 0, lastCost = 0;
            foreach (var row in rows)
            {
                var incoming = row.Type is "PZ" or "PZ-R" or "PZK" or "K+";
                if (incoming)
                {
                    // A negative incoming cost counts as 0. Only a positive cost becomes the
                    // fallback price for later issues.
                    var receiptCost = Math.Max(0, row.Cost);
                    stock += row.Quantity;
                    value += row.Quantity * receiptCost;
                    if (receiptCost > 0) lastCost = receiptCost;
                }
                else
                {
                    // When stock is 0 or negative, the issue takes the last positive incoming
                    // cost, or 0 if there never was one. Stock can then go negative, and the value
                    // keeps falling along with it.
                    var cost = stock > 0 ? Math.Max(0, value / stock) : lastCost;
                    using var update = connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText = "UPDATE MagazynRuchy SET CenaNetto=@cost WHERE Id=@id;";
                    update.Parameters.AddWithValue("@cost", cost);
                    update.Parameters.AddWithValue("@id", row.Id);
                    update.ExecuteNonQuery();
                    stock -= row.Quantity;
                    value -= row.Quantity * cost;
                    // When an issue empties stock exactly, the value is reset to 0, so rounding
                    // left over from the averages does not carry into the next receipt.
                    if (stock == 0) value = 0;
                }
            }
        }
    }

    /// <summary>
    /// Returns the newest non-cancelled document for (sourceType, sourceId). An existing document
    /// is updated in place with the new type, date, contractor and description, and its status is
    /// set back to 'Aktywny'. Otherwise a new document is inserted.
    /// </summary>
    private static long EnsureWarehouseDocument(SqliteConnection connection, SqliteTransaction transaction, string type,
        DateTime date, string sourceType, string sourceId, string sourceNumber, string contractorName, string contractorNip, string description)
    {
        using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = "SELECT Id FROM MagazynDokumenty WHERE TypZrodla=@sourceType AND IdZrodla=@sourceId AND Status<>'Anulowany' ORDER BY Id DESC LIMIT 1;";
            existing.Parameters.AddWithValue("@sourceType", sourceType);
            existing.Parameters.AddWithValue("@sourceId", sourceId);
            var value = existing.ExecuteScalar();
            if (value is not null)
            {
                var id = Convert.ToInt64(value);
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE MagazynDokumenty SET Typ=@type,DataDokumentu=@date,NumerZrodla=@sourceNumber,KontrahentNazwa=@contractor,KontrahentNip=@nip,Opis=@description,Status='Aktywny',DataAnulowania=NULL,PowodAnulowania='' WHERE Id=@id;";
                update.Parameters.AddWithValue("@type", type);
                update.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
                update.Parameters.AddWithValue("@sourceNumber", sourceNumber ?? string.Empty);
                update.Parameters.AddWithValue("@contractor", contractorName ?? string.Empty);
                update.Parameters.AddWithValue("@nip", contractorNip ?? string.Empty);
                update.Parameters.AddWithValue("@description", description ?? string.Empty);
                update.Parameters.AddWithValue("@id", id);
                update.ExecuteNonQuery();
                return id;
            }
        }
        using var numberCommand = connection.CreateCommand();
        numberCommand.Transaction = transaction;
        // The number uses MAX(Id)+1 as its sequence, so the sequence does not restart each year.
        // Example: a highest Id of 41 and type WZ give 'WZ/42/' followed by the four-digit year of
        // the document date.
        numberCommand.CommandText = "SELECT COALESCE(MAX(Id),0)+1 FROM MagazynDokumenty;";
        var sequence = Convert.ToInt64(numberCommand.ExecuteScalar());
        var number = $"{type}/{sequence}/{date:yyyy}";
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO MagazynDokumenty(Typ,Numer,DataDokumentu,TypZrodla,IdZrodla,NumerZrodla,KontrahentNazwa,KontrahentNip,Opis,DataUtworzenia) VALUES(@type,@number,@date,@sourceType,@sourceId,@sourceNumber,@contractor,@nip,@description,@now);SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("@type", type);
        command.Parameters.AddWithValue("@number", number);
        command.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@sourceType", sourceType ?? string.Empty);
        command.Parameters.AddWithValue("@sourceId", sourceId ?? string.Empty);
        command.Parameters.AddWithValue("@sourceNumber", sourceNumber ?? string.Empty);
        command.Parameters.AddWithValue("@contractor", contractorName ?? string.Empty);
        command.Parameters.AddWithValue("@nip", contractorNip ?? string.Empty);
        command.Parameters.AddWithValue("@description", description ?? string.Empty);
        command.Parameters.AddWithValue("@now", DateTime.Now.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Lists every document, cancelled ones included, newest date first. The LEFT JOIN keeps
    /// documents without movements, with count and sums of 0. Value is quantity times stored net
    /// cost, with no sign by movement type.
    /// </summary>
    public List<WarehouseDocumentSummary> GetDocuments()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT d.Id,d.Typ,d.Numer,d.DataDokumentu,d.TypZrodla,d.NumerZrodla,d.KontrahentNazwa,d.KontrahentNip,COUNT(r.Id),COALESCE(SUM(r.Ilosc),0),COALESCE(SUM(r.Ilosc*r.CenaNetto),0),d.Status,COALESCE(d.PowodAnulowania,'') FROM MagazynDokumenty d LEFT JOIN MagazynRuchy r ON r.DokumentMagazynowyId=d.Id GROUP BY d.Id ORDER BY d.DataDokumentu DESC,d.Id DESC;
""";
        using var reader = command.ExecuteReader();
        var result = new List<WarehouseDocumentSummary>();
        while (reader.Read()) result.Add(new WarehouseDocumentSummary
        {
            Id = reader.GetInt64(0), Type = reader.GetString(1), Number = reader.GetString(2), DocumentDate = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
            SourceType = reader.GetString(4), SourceNumber = reader.GetString(5), ContractorName = reader.GetString(6), ContractorNip = reader.GetString(7),
            LineCount = reader.GetInt32(8), Quantity = reader.GetDecimal(9), ValueNet = reader.GetDecimal(10),
            Status = reader.GetString(11), CancellationReason = reader.GetString(12)
        });
        return result;
    }

    /// <summary>
    /// Returns active products with stock and value net of cancelled documents. The last purchase
    /// price, supplier, NIP and date come from the PZ movement with the highest Id, which is the
    /// latest one inserted, not necessarily the latest dated. Manual PW receipts are not counted as
    /// purchases here.
    /// </summary>
    public List<WarehouseProductSummary> GetProducts()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT p.Id,p.Sku,p.Nazwa,p.Jednostka,
COALESCE(SUM(CASE WHEN COALESCE(d.Status,'Aktywny')='Anulowany' THEN 0 WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc ELSE -r.Ilosc END),0),
COALESCE(SUM(CASE WHEN COALESCE(d.Status,'Aktywny')='Anulowany' THEN 0 WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc*r.CenaNetto ELSE -r.Ilosc*r.CenaNetto END),0),
COALESCE((SELECT r2.CenaNetto FROM MagazynRuchy r2 LEFT JOIN MagazynDokumenty d2 ON d2.Id=r2.DokumentMagazynowyId WHERE r2.ProduktId=p.Id AND r2.Typ='PZ' AND COALESCE(d2.Status,'Aktywny')<>'Anulowany' ORDER BY r2.Id DESC LIMIT 1),0),
COALESCE((SELECT pr.DostawcaNazwa FROM MagazynRuchy r3 JOIN MagazynPrzyjecia pr ON pr.Id=r3.PrzyjecieId LEFT JOIN MagazynDokumenty d3 ON d3.Id=r3.DokumentMagazynowyId WHERE r3.ProduktId=p.Id AND r3.Typ='PZ' AND COALESCE(d3.Status,'Aktywny')<>'Anulowany' ORDER BY r3.Id DESC LIMIT 1),''),
COALESCE((SELECT pr.DostawcaNip FROM MagazynRuchy r3 JOIN MagazynPrzyjecia pr ON pr.Id=r3.PrzyjecieId LEFT JOIN MagazynDokumenty d3 ON d3.Id=r3.DokumentMagazynowyId WHERE r3.ProduktId=p.Id AND r3.Typ='PZ' AND COALESCE(d3.Status,'Aktywny')<>'Anulowany' ORDER BY r3.Id DESC LIMIT 1),''),
(SELECT r4.DataRuchu FROM MagazynRuchy r4 LEFT JOIN MagazynDokumenty d4 ON d4.Id=r4.DokumentMagazynowyId WHERE r4.ProduktId=p.Id AND r4.Typ='PZ' AND COALESCE(d4.Status,'Aktywny')<>'Anulowany' ORDER BY r4.Id DESC LIMIT 1)
FROM MagazynProdukty p LEFT JOIN MagazynRuchy r ON r.ProduktId=p.Id LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE p.Aktywny=1 GROUP BY p.Id ORDER BY p.Nazwa COLLATE NOCASE;
""";
        using var reader = command.ExecuteReader();
        var result = new List<WarehouseProductSummary>();
        while (reader.Read())
            result.Add(new WarehouseProductSummary
            {
                Id = reader.GetInt64(0), Sku = reader.GetString(1), Name = reader.GetString(2), Unit = reader.GetString(3),
                Quantity = reader.GetDecimal(4), StockValueNet = reader.GetDecimal(5), LastPurchasePriceNet = reader.GetDecimal(6), LastSupplierName = reader.GetString(7), LastSupplierNip = reader.GetString(8),
                LastPurchaseDate = reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture)
            });
        return result;
    }

    /// <summary>
    /// Builds the profit report for an inclusive date range in three passes merged per product. The
    /// first pass takes sales values from invoices, the second adds sales from movements with no
    /// invoice row, and the third adds the quantity sold and cost of goods from outgoing movements.
    /// Stock alerts are computed separately as of now, not for the range.
    /// </summary>
    public WarehouseReport GetWarehouseReport(DateTime dateFrom, DateTime dateTo, decimal lowStockThreshold)
    {
        if (dateTo.Date < dateFrom.Date)
            throw new InvalidOperationException("Data końcowa raportu nie może być wcześniejsza od początkowej.");
        using var connection = Open();
        var report = new WarehouseReport { DateFrom = dateFrom.Date, DateTo = dateTo.Date };
        var rows = new Dictionary<long, WarehouseProfitRow>();

        using (var sales = connection.CreateCommand())
        {
            // Only invoices whose stock switch is on are counted. A correction uses the switch of
            // the invoice it corrects and is dated by its issue date, while an ordinary invoice is
            // dated by its sale date.
            sales.CommandText = """
SELECT mp.Id,mp.Sku,mp.Nazwa,mp.Jednostka,f.CzyKorekta,p.TrybCeny,p.StawkaVat,
p.Ilosc,p.CenaNetto,p.CenaBrutto,p.IloscPrzedKorekta,p.CenaNettoPrzedKorekta,p.CenaBruttoPrzedKorekta,p.IloscPoKorekcie,p.CenaNettoPoKorekcie,p.CenaBruttoPoKorekcie
FROM Faktury f JOIN Pozycje p ON p.FakturaId=f.Id JOIN MagazynProdukty mp ON mp.Id=p.MagazynProduktId
JOIN MagazynUstawieniaSprzedazy setting ON setting.FakturaId=CASE WHEN f.CzyKorekta=1 THEN f.FakturaKorygowanaId ELSE f.Id END AND setting.CzySkutekMagazynowy=1
WHERE date(CASE WHEN f.CzyKorekta=1 THEN f.DataWystawienia ELSE f.DataSprzedazy END)>=date(@from) AND date(CASE WHEN f.CzyKorekta=1 THEN f.DataWystawienia ELSE f.DataSprzedazy END)<=date(@to);
""";
            sales.Parameters.AddWithValue("@from", dateFrom.ToString("yyyy-MM-dd"));
            sales.Parameters.AddWithValue("@to", dateTo.ToString("yyyy-MM-dd"));
            using var reader = sales.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                if (!rows.TryGetValue(id, out var row)) rows[id] = row = new WarehouseProfitRow { ProductId = id, Sku = reader.GetString(1), ProductName = reader.GetString(2), Unit = reader.GetString(3) };
                var correction = reader.GetInt64(4) != 0;
                string priceMode = reader.GetString(5);
                decimal vat = reader.GetDecimal(6);
                // In 'Brutto' mode the net is the rounded gross minus the rounded VAT. Example: 2
                // at 12.30 gross and 23% VAT give a gross of 24.60 and VAT of 24.60 × 23 / 123 =
                // 4.60, so a net of 20.00. Any other mode rounds quantity times net price.
                decimal Net(decimal quantity, decimal netPrice, decimal grossPrice)
                {
                    if (!string.Equals(priceMode, "Brutto", StringComparison.Ordinal))
                        return Math.Round(quantity * netPrice, 2, MidpointRounding.AwayFromZero);
                    var gross = Math.Round(quantity * grossPrice, 2, MidpointRounding.AwayFromZero);
                    var tax = vat == 0 ? 0 : Math.Round(gross * vat / (100 + vat), 2, MidpointRounding.AwayFromZero);
                    return gross - tax;
                }
                // A correction adds the net value after correction minus the net value before it,
                // which can be negative.
                row.SalesNet += correction
                    ? Net(reader.GetDecimal(13), reader.GetDecimal(14), reader.GetDecimal(15)) - Net(reader.GetDecimal(10), reader.GetDecimal(11), reader.GetDecimal(12))
                    : Net(reader.GetDecimal(7), reader.GetDecimal(8), reader.GetDecimal(9));
            }
        }

        using (var manual = connection.CreateCommand())
        {
            // Adds sales value from WZ, WZK and PZK movements that have no Faktury row for their
            // FakturaSprzedazyId. This includes movements whose FakturaSprzedazyId is NULL, so
            // their sales still count when no invoice line does. PZK lowers the sum.
            manual.CommandText = """
SELECT p.Id,p.Sku,p.Nazwa,p.Jednostka,COALESCE(SUM(CASE WHEN r.Typ='PZK' THEN -r.Ilosc*r.CenaSprzedazyNetto ELSE r.Ilosc*r.CenaSprzedazyNetto END),0)
FROM MagazynRuchy r JOIN MagazynProdukty p ON p.Id=r.ProduktId LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId
WHERE r.Typ IN ('WZ','WZK','PZK') AND COALESCE(d.Status,'Aktywny')<>'Anulowany' AND date(r.DataRuchu)>=date(@from) AND date(r.DataRuchu)<=date(@to)
AND NOT EXISTS(SELECT 1 FROM Faktury f WHERE f.Id=r.FakturaSprzedazyId) GROUP BY p.Id,p.Sku,p.Nazwa,p.Jednostka;
""";
            manual.Parameters.AddWithValue("@from", dateFrom.ToString("yyyy-MM-dd"));
            manual.Parameters.AddWithValue("@to", dateTo.ToString("yyyy-MM-dd"));
            using var reader = manual.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                if (!rows.TryGetValue(id, out var row)) rows[id] = row = new WarehouseProfitRow { ProductId = id, Sku = reader.GetString(1), ProductName = reader.GetString(2), Unit = reader.GetString(3) };
                row.SalesNet += reader.GetDecimal(4);
            }
        }

        using (var costs = connection.CreateCommand())
        {
            costs.CommandText = """
SELECT p.Id,p.Sku,p.Nazwa,p.Jednostka,
COALESCE(SUM(CASE WHEN r.Typ='PZK' THEN -r.Ilosc ELSE r.Ilosc END),0),
COALESCE(SUM(CASE WHEN r.Typ='PZK' THEN -r.Ilosc*r.CenaNetto ELSE r.Ilosc*r.CenaNetto END),0)
FROM MagazynRuchy r JOIN MagazynProdukty p ON p.Id=r.ProduktId LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId
WHERE r.Typ IN ('WZ','WZK','PZK') AND COALESCE(d.Status,'Aktywny')<>'Anulowany' AND date(r.DataRuchu)>=date(@from) AND date(r.DataRuchu)<=date(@to)
GROUP BY p.Id,p.Sku,p.Nazwa,p.Jednostka ORDER BY p.Nazwa COLLATE NOCASE;
""";
            costs.Parameters.AddWithValue("@from", dateFrom.ToString("yyyy-MM-dd"));
            costs.Parameters.AddWithValue("@to", dateTo.ToString("yyyy-MM-dd"));
            using var reader = costs.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                if (!rows.TryGetValue(id, out var row)) rows[id] = row = new WarehouseProfitRow { ProductId = id, Sku = reader.GetString(1), ProductName = reader.GetString(2), Unit = reader.GetString(3) };
                // Plain assignment is correct here because the query returns one row per product.
                row.QuantitySold = reader.GetDecimal(4);
                row.CostOfGoodsNet = reader.GetDecimal(5);
            }
        }
        // Products with sales, quantity and cost all at 0 are left out. Ordering follows the
        // current culture and ignores case.
        report.ProfitRows = rows.Values.Where(x => x.SalesNet != 0 || x.QuantitySold != 0 || x.CostOfGoodsNet != 0)
            .OrderBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList();

        using (var alerts = connection.CreateCommand())
        {
            alerts.CommandText = """
SELECT p.Id,p.Sku,p.Nazwa,p.Jednostka,COALESCE(SUM(CASE WHEN COALESCE(d.Status,'Aktywny')='Anulowany' THEN 0 WHEN r.Typ IN ('PZ','PZ-R','PZK','K+') THEN r.Ilosc ELSE -r.Ilosc END),0) AS Stan
FROM MagazynProdukty p LEFT JOIN MagazynRuchy r ON r.ProduktId=p.Id LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId WHERE p.Aktywny=1 GROUP BY p.Id HAVING Stan<=@threshold ORDER BY Stan,p.Nazwa COLLATE NOCASE;
""";
            // A negative threshold is raised to 0. Active products at or below it are listed,
            // including those with no movements at all (stock 0).
            alerts.Parameters.AddWithValue("@threshold", Convert.ToDouble(Math.Max(0, lowStockThreshold), CultureInfo.InvariantCulture));
            using var reader = alerts.ExecuteReader();
            while (reader.Read()) report.StockAlerts.Add(new WarehouseStockAlertRow
            {
                ProductId = reader.GetInt64(0), Sku = reader.GetString(1), ProductName = reader.GetString(2), Unit = reader.GetString(3), Quantity = reader.GetDecimal(4)
            });
        }
        return report;
    }

    /// <summary>
    /// Returns every movement of one product, cancelled ones included, newest first. Receipt header
    /// fields win over document fields when present. Without a header, the source label comes from
    /// the movement type, and the supplier comes from the document's contractor.
    /// </summary>
    public List<WarehouseMovementHistoryItem> GetProductHistory(long productId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT r.Id,r.Typ,r.DataRuchu,r.Ilosc,r.CenaNetto,
COALESCE(p.NumerDokumentu,r.NumerDokumentuSprzedazy,''),CASE WHEN p.TypZrodla='KSeF' THEN COALESCE(p.KluczZrodla,'') ELSE '' END,
COALESCE(p.TypZrodla,CASE WHEN r.Typ='WZ' THEN 'Sprzedaż' WHEN r.Typ IN ('PZK','WZK') THEN 'Korekta sprzedaży' ELSE 'Ręczny' END),COALESCE(NULLIF(p.DostawcaNazwa,''),d.KontrahentNazwa,''),COALESCE(NULLIF(p.DostawcaNip,''),d.KontrahentNip,''),COALESCE(p.DostawcaAdres,''),COALESCE(r.Opis,'')
FROM MagazynRuchy r LEFT JOIN MagazynPrzyjecia p ON p.Id=r.PrzyjecieId LEFT JOIN MagazynDokumenty d ON d.Id=r.DokumentMagazynowyId
WHERE r.ProduktId=@id ORDER BY r.DataRuchu DESC,r.Id DESC;
""";
        command.Parameters.AddWithValue("@id", productId);
        using var reader = command.ExecuteReader();
        var result = new List<WarehouseMovementHistoryItem>();
        while (reader.Read())
            result.Add(new WarehouseMovementHistoryItem
            {
                MovementId = reader.GetInt64(0), MovementType = reader.GetString(1),
                MovementDate = DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                Quantity = reader.GetDecimal(3), PurchasePriceNet = reader.GetDecimal(4), DocumentNumber = reader.GetString(5),
                KsefNumber = reader.GetString(6), SourceType = reader.GetString(7), SupplierName = reader.GetString(8), SupplierNip = reader.GetString(9),
                SupplierAddress = reader.GetString(10), Description = reader.GetString(11)
            });
        return result;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Every use in this class
    /// does so with a using declaration.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}

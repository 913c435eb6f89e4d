/*
 * Persists one in-progress invoice form as an indented JSON file, by default in the active
 * environment folder, and reads it back. Load returns null when the file is missing or cannot be
 * read or parsed. Save writes to a temporary file and then moves it over the target, so a write
 * that fails partway leaves the previous draft untouched. GetContentFingerprint builds a
 * comparison string that ignores the save time and leftover defaults of empty entry rows.
 */
using Fakturki.Models;
using PrinoNex.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrinoNex.Services;

/// <summary>
/// Captures the whole form state; the Pending fields keep the raw text of the unfinished item and
/// deposit entry rows exactly as typed, unparsed.
/// </summary>
public sealed class InvoiceDraft
{
    public DateTime SavedAt { get; set; }
    public long? ExistingInvoiceId { get; set; }
    public bool EditMode { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? SaleDate { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string IssuePlace { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string SellerName { get; set; } = string.Empty;
    public string SellerNip { get; set; } = string.Empty;
    public string SellerAddress { get; set; } = string.Empty;
    public string SellerBank { get; set; } = string.Empty;
    public string SellerAccount { get; set; } = string.Empty;
    public string BuyerName { get; set; } = string.Empty;
    public string BuyerNip { get; set; } = string.Empty;
    public string BuyerAddress { get; set; } = string.Empty;
    public List<PozycjaFaktury> Items { get; set; } = new();
    public List<PozycjaKaucji> Deposits { get; set; } = new();
    public string PriceMode { get; set; } = "Netto";
    public string PendingItemName { get; set; } = string.Empty;
    public string PendingItemUnit { get; set; } = string.Empty;
    public string PendingItemQuantity { get; set; } = string.Empty;
    public string PendingItemNetPrice { get; set; } = string.Empty;
    public string PendingItemVat { get; set; } = string.Empty;
    public string PendingDepositOperation { get; set; } = string.Empty;
    public string PendingDepositType { get; set; } = string.Empty;
    public string PendingDepositCapacity { get; set; } = string.Empty;
    public string PendingDepositQuantity { get; set; } = string.Empty;
    public string PendingDepositValue { get; set; } = string.Empty;
}

public sealed class InvoiceDraftService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public InvoiceDraftService(string? path = null)
    {
        // A caller-supplied path takes precedence; otherwise the file sits in the active
        // environment folder.
        _path = path ?? Path.Combine(CompanyManager.ActiveEnvironmentFolder, "invoice-draft.json");
    }

    public InvoiceDraft? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            // Any exception, including malformed JSON, yields null, the same result as a missing
            // file.
            return JsonSerializer.Deserialize<InvoiceDraft>(File.ReadAllText(_path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(InvoiceDraft draft)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // This stamps the caller's own draft object, not a copy.
        draft.SavedAt = DateTime.Now;
        var tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(draft, JsonOptions));
        // With overwrite, an existing draft is replaced by the fully written temporary file.
        File.Move(tempPath, _path, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    public static string GetContentFingerprint(InvoiceDraft draft)
    {
        var node = JsonSerializer.SerializeToNode(draft, JsonOptions)?.AsObject() ?? new JsonObject();
        // The timestamp is dropped so two saves of identical content give equal fingerprints.
        node.Remove(nameof(InvoiceDraft.SavedAt));

        // Puste przejściowe pozycje nie powinny powodować kolejnej propozycji przy zamykaniu okna.
        if (IsBlank(draft.PendingItemName) && IsBlank(draft.PendingItemQuantity) && IsBlank(draft.PendingItemNetPrice))
        {
            // With name, quantity and net price all blank, a row that still holds a selected unit
            // or VAT rate fingerprints the same as a fully empty row.
            node[nameof(InvoiceDraft.PendingItemUnit)] = string.Empty;
            node[nameof(InvoiceDraft.PendingItemVat)] = string.Empty;
        }

        if (IsBlank(draft.PendingDepositCapacity) && IsBlank(draft.PendingDepositQuantity) && IsBlank(draft.PendingDepositValue))
        {
            node[nameof(InvoiceDraft.PendingDepositOperation)] = string.Empty;
            node[nameof(InvoiceDraft.PendingDepositType)] = string.Empty;
        }

        // Properties serialize in declaration order, so equal content always yields an identical
        // string.
        return node.ToJsonString(JsonOptions);
    }

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);
}

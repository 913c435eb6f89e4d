/*
 * Holds the main window's shared state, declared once and used by the other parts of this partial
 * class. It covers the invoice open in the form, the flags that drive change tracking, draft
 * autosave and closing, and two KSeF cancellation sources. It also keeps the timestamps of the
 * buyer and contractor VAT and KRS checks, the cached result of the dashboard KSeF connection
 * test, and the current cost, email and payment selections.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Text.Json;
using System.Security.Cryptography;
using PrinoNex.Services;
using Fakturki.Services;
using Fakturki.Models;
using System.Threading;
using Microsoft.Data.Sqlite;
using QRCoder;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the assembly version on every access and keeps its first three components; falls
        /// back to "0.0.0" when the assembly has no version.
        /// </summary>
        private static string AktualnaWersja =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// Copied into each draft as ExistingInvoiceId, so a restored draft knows which stored
        /// invoice it belongs to.
        /// </summary>
        private long? AktualnaFakturaId;
        private bool _trybEdycjiFaktury = false;
        /// <summary>
        /// Set by every tracked edit and cleared when a clean state is captured; it gates draft
        /// saving together with the content fingerprint.
        /// </summary>
        private bool _formularzZmodyfikowany = false;
        /// <summary>
        /// While true, edits to form controls neither mark the form modified nor restart the
        /// autosave timer.
        /// </summary>
        private bool _pomijajSledzenieZmian = false;
        private bool _zamykaniePotwierdzone = false;
        private FakturaKsef WybranaFakturaKsef;
        private CancellationTokenSource _ksefCancellation;
        private CancellationTokenSource _ksefSendCancellation;
        private TaskCompletionSource<bool> _confirmTcs;
        private UpdateService.UpdateInfo _dostepnaAktualizacja;
        private long _edytowanyKontrahentId;
        private long _edytowanaPozycjaKatalogowaId;
        private long? _selectedInvoiceWarehouseProductId;
        private bool _mfLookupInProgress;
        private DateTime? _buyerVatStatusCheckedAt;
        private DateTime? _buyerKrsRiskCheckedAt;
        private DateTime? _contractorVatStatusCheckedAt;
        private DateTime? _contractorKrsRiskCheckedAt;
        /// <summary>
        /// null means not tested in this session or reset after a KSeF environment change; true or
        /// false is the outcome of the last dashboard test.
        /// </summary>
        private bool? _dashboardKsefConnected;
        private DateTime? _dashboardKsefCheckedAt;
        private KosztListaItem _selectedCost;
        private int _costDetailsRequestId;
        private bool _restoreCostPdfAfterInfoPopup;
        /// <summary>
        /// While true, change tracking and draft saving are both suppressed.
        /// </summary>
        private bool _restoringDraft;
        private Faktura _emailInvoice;
        private FakturaListaItem _paymentInvoice;
        /// <summary>
        /// Decides whether RefreshWarehouse runs during construction and again after the license
        /// passes online validation.
        /// </summary>
        private bool _warehouseEnabled;
        private WarehouseRepository _warehouseRepository;
        private bool _licenseReadOnly;
        private bool _selectingInvoiceCatalogItem;
        private SalesRegisterSummary _currentSalesRegisterSummary;
        private PurchaseRegisterSummary _currentPurchaseRegisterSummary;
        private bool _purchaseRegisterMode;
        private bool _ustawianieTrybuCeny = false;
    }
}

/*
 * Hosts the program's web interface in a WPF window. On load it resolves a writable data root,
 * prepares content, and starts a local static file server backed by database and license services.
 * It then points a WebView2 control at the server's login page. Page script sends "print-pdf" and
 * "save-pdf" web messages; these render the current view to PDF after a license check, and the
 * save path reports back with a "pdf-save-complete" message. Requests for new windows open child
 * WebView2 windows that share one environment. On close, a backup runs and the server is disposed;
 * the trailing classes are plain settings and purchase-invoice data holders.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace LanmeZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until startup reaches its construction; Closed uses null-conditional calls, so closing
    /// after a failed start skips the dispose.
    /// </summary>
    private StaticFileServer? _server;
    /// <summary>
    /// Shared by both PDF paths (for print settings) and by child windows; while null, those
    /// handlers return early.
    /// </summary>
    private CoreWebView2Environment? _webViewEnvironment;
    private DatabaseService? _databaseService;
    private LicenseService? _licenseService;
    /// <summary>
    /// Empty until Loaded resolves it; the PrintPreview and WebViewData folders are built from it.
    /// </summary>
    private string _appDataRoot = string.Empty;
    private Uri? _homeUri;

    public MainWindow()
    {
        InitializeComponent();
        Icon = SydelinAppIcon.Load();
        // Startup runs in Loaded rather than here, so the async WebView2 initialization can be
        // awaited after the window exists.
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Each step needs the previous one: the data root must exist before the services use it, and
    /// the server must be started before GetUri is asked for the login page. Any exception ends
    /// startup at that point and only shows a message box, leaving the window open without content.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _appDataRoot = ResolveAppDataRoot();
            Directory.CreateDirectory(_appDataRoot);

            var contentRoot = ContentBootstrapper.PrepareContent();

            _licenseService = new LicenseService(_appDataRoot);
            _databaseService = new DatabaseService(_appDataRoot);
            // The same method runs with "close" from MainWindow_Closed, so a backup is requested
            // at both ends of a session.
            _databaseService.RunScheduledBackup("start");
            _server = new StaticFileServer(contentRoot, _databaseService, _licenseService);
            _server.Start();
            _homeUri = _server.GetUri("login.html");

            var webViewUserDataFolder = Path.Combine(_appDataRoot, "WebViewData");
            Directory.CreateDirectory(webViewUserDataFolder);

            // The WebView2 profile lives under the app data root, so cookies and storage survive
            // restarts and follow the DORTATIA_APPDATA_ROOT override; passing null lets WebView2
            // pick the installed runtime.
            _webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, webViewUserDataFolder);
            // Must finish before ConfigureBrowser, which does nothing while CoreWebView2 is still
            // null.
            await Browser.EnsureCoreWebView2Async(_webViewEnvironment);
            ConfigureBrowser();
            // Navigation starts only after the handlers are attached, so a failure of the very
            // first page load is also reported.
            Browser.Source = _homeUri;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Nie udało się uruchomić aplikacji." + Environment.NewLine + Environment.NewLine + ex.Message,
                "Sydelin",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Handles navigation errors, disables the status bar, and keeps accelerator keys, context
    /// menus and zoom enabled.
    /// </summary>
    private void ConfigureBrowser()
    {
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        // This lambda is never detached, unlike the two handlers removed in MainWindow_Closed.
        Browser.NavigationCompleted += (_, args) =>
        {
            if (!args.IsSuccess)
            {
                var address = Browser.Source?.ToString() ?? "nieznany adres";
                MessageBox.Show(this,
                    "Nie udało się załadować widoku programu." + Environment.NewLine +
                    "Status WebView2: " + args.WebErrorStatus +
                    Environment.NewLine +
                    "Adres: " + address,
                    "Sydelin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        };

        Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        Browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
        Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        Browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
        Browser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
        Browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
    }

    /// <summary>
    /// The root element must carry "type", compared case-insensitively; "fileName" is optional and
    /// becomes null when absent. A root that is not an object, or a non-string type or fileName,
    /// makes the JSON calls throw. That lands in the catch below. Unknown types are ignored.
    /// </summary>
    private async void Browser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var typeProperty))
            {
                return;
            }

            var fileName = document.RootElement.TryGetProperty("fileName", out var fileNameProperty)
                ? fileNameProperty.GetString()
                : null;

            if (string.Equals(typeProperty.GetString(), "print-pdf", StringComparison.OrdinalIgnoreCase))
            {
                await PrintCurrentViewToPdfAsync(fileName);
                return;
            }

            if (string.Equals(typeProperty.GetString(), "save-pdf", StringComparison.OrdinalIgnoreCase))
            {
                await SaveCurrentViewToPdfAsync(fileName);
            }
        }
        catch (Exception ex)
        {
            // Every failure reaches the page as saved=false, canceled=false with the exception
            // text, besides the message box.
            NotifyPdfSaveCompleted(false, false, ex.Message);
            MessageBox.Show(this,
                "Nie udało się przygotować wydruku. " + ex.Message,
                "Sydelin",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks the user for a target file, then renders the current page to it and always ends by
    /// posting a completion message to the page, except when the browser or environment is missing.
    /// </summary>
    private async Task SaveCurrentViewToPdfAsync(string? requestedFileName)
    {
        if (Browser.CoreWebView2 is null || _webViewEnvironment is null)
        {
            return;
        }

        try
        {
            // With no license service the check is skipped; a refusal surfaces as
            // UnauthorizedAccessException and is reported to the page as not saved.
            _licenseService?.EnsurePrintAllowed();
        }
        catch (UnauthorizedAccessException ex)
        {
            NotifyPdfSaveCompleted(false, false, ex.Message);
            MessageBox.Show(ex.Message, "Licencja wymagana", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Example: null gives "faktura.pdf"; "  raport " becomes "raport.pdf"; "a.PDF" keeps its
        // extension. Sanitizing runs after ".pdf" is added, so "FV 7/A" becomes "FV 7_A.pdf".
        var defaultFileName = string.IsNullOrWhiteSpace(requestedFileName) ? "faktura.pdf" : requestedFileName.Trim();
        defaultFileName = SanitizeFileName(defaultFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? defaultFileName
            : defaultFileName + ".pdf");

        var dialog = new SaveFileDialog
        {
            Title = "Zapisz fakturę jako PDF",
            Filter = "Dokument PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = defaultFileName,
            OverwritePrompt = true
        };

        // ShowDialog returns bool?, so both false and null count as a cancel, reported with
        // canceled=true and an empty message.
        if (dialog.ShowDialog(this) != true)
        {
            NotifyPdfSaveCompleted(false, true, string.Empty);
            return;
        }

        // Margins are in inches; header and footer are turned off and backgrounds kept, so the PDF
        // matches the on-screen layout.
        var printSettings = _webViewEnvironment.CreatePrintSettings();
        printSettings.ShouldPrintBackgrounds = true;
        printSettings.ShouldPrintHeaderAndFooter = false;
        printSettings.HeaderTitle = string.Empty;
        printSettings.FooterUri = string.Empty;
        printSettings.MarginTop = 0.35;
        printSettings.MarginBottom = 0.35;
        printSettings.MarginLeft = 0.35;
        printSettings.MarginRight = 0.35;
        printSettings.ScaleFactor = 1;

        var saved = await Browser.CoreWebView2.PrintToPdfAsync(dialog.FileName, printSettings);
        // On success the message carries only the file name, not the full path.
        NotifyPdfSaveCompleted(saved, false, saved ? Path.GetFileName(dialog.FileName) : string.Empty);
        if (!saved)
        {
            MessageBox.Show("Nie udało się zapisać faktury do PDF.",
                "Sydelin",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Serializes an anonymous object whose property names appear as written, e.g.
    /// {"type":"pdf-save-complete","saved":true,"canceled":false,"message":"faktura.pdf"}.
    /// </summary>
    private void NotifyPdfSaveCompleted(bool saved, bool canceled, string message)
    {
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        var payload = JsonSerializer.Serialize(new
        {
            type = "pdf-save-complete",
            saved,
            canceled,
            message
        });
        Browser.CoreWebView2.PostWebMessageAsJson(payload);
    }

    /// <summary>
    /// Writes the PDF without a dialog into the PrintPreview folder and opens it with the system's
    /// PDF handler. A license refusal here only shows a message box and posts nothing to the page.
    /// </summary>
    private async Task PrintCurrentViewToPdfAsync(string? requestedFileName)
    {
        if (Browser.CoreWebView2 is null || _webViewEnvironment is null)
        {
            return;
        }

        try
        {
            _licenseService?.EnsurePrintAllowed();
        }
        catch (UnauthorizedAccessException ex)
        {
            MessageBox.Show(ex.Message, "Licencja wymagana", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var printPreviewFolder = Path.Combine(_appDataRoot, "PrintPreview");
        Directory.CreateDirectory(printPreviewFolder);

        var defaultFileName = string.IsNullOrWhiteSpace(requestedFileName) ? "wydruk.pdf" : requestedFileName.Trim();
        defaultFileName = SanitizeFileName(defaultFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? defaultFileName
            : defaultFileName + ".pdf");

        // The yyyyMMdd_HHmm prefix has minute resolution, so two prints with the same name within
        // one minute share one path.
        var filePath = Path.Combine(
            printPreviewFolder,
            $"{DateTime.Now:yyyyMMdd_HHmm}_{defaultFileName}");

        // Only pages whose path ends in "/Formularz.html" get the tighter layout below; the query
        // string is not part of AbsolutePath.
        var isFormPage = (Browser.Source?.AbsolutePath ?? string.Empty).EndsWith("/Formularz.html", StringComparison.OrdinalIgnoreCase);
        var printSettings = _webViewEnvironment.CreatePrintSettings();
        printSettings.ShouldPrintBackgrounds = true;
        printSettings.ShouldPrintHeaderAndFooter = false;
        printSettings.HeaderTitle = string.Empty;
        printSettings.FooterUri = string.Empty;
        // Form page: 0.2 in top and bottom and 0.25 in sides at 92% scale; every other page uses
        // 0.35 in all round at 100%.
        printSettings.MarginTop = isFormPage ? 0.2 : 0.35;
        printSettings.MarginBottom = isFormPage ? 0.2 : 0.35;
        printSettings.MarginLeft = isFormPage ? 0.25 : 0.35;
        printSettings.MarginRight = isFormPage ? 0.25 : 0.35;
        printSettings.ScaleFactor = isFormPage ? 0.92 : 1.0;
        var saved = await Browser.CoreWebView2.PrintToPdfAsync(filePath, printSettings);
        if (!saved)
        {
            // If PDF rendering fails, the system print dialog is offered instead, and nothing is
            // opened.
            Browser.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            return;
        }

        // UseShellExecute makes the OS open the file with its associated application; the returned
        // Process is discarded.
        _ = Process.Start(new ProcessStartInfo(filePath)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Replaces each character invalid in a file name with '_', keeping the length, e.g. "a:b?.pdf"
    /// becomes "a_b_.pdf". Callers never pass an empty value because they substitute a default
    /// first.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var sanitized = value;
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalid, '_');
        }

        return sanitized;
    }

    private async void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        if (_webViewEnvironment is null)
        {
            return;
        }

        // The deferral makes WebView2 wait while the child window initializes; finally completes
        // it even if initialization throws, before the exception leaves this async void handler.
        var deferral = e.GetDeferral();
        try
        {
            var childWindow = new WebViewHostWindow(_webViewEnvironment)
            {
                Owner = this
            };
            childWindow.Show();
            await childWindow.EnsureInitializedAsync();
            // The child was built on the same environment, and assigning its CoreWebView2 here
            // makes the requested page open inside that window.
            e.NewWindow = childWindow.Browser.CoreWebView2;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Detaches the two named handlers before the backup and server disposal; both calls are
    /// skipped when startup never created the services.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        if (Browser.CoreWebView2 is not null)
        {
            Browser.CoreWebView2.NewWindowRequested -= Browser_NewWindowRequested;
            Browser.CoreWebView2.WebMessageReceived -= Browser_WebMessageReceived;
        }

        _databaseService?.RunScheduledBackup("close");
        _server?.Dispose();
    }

    /// <summary>
    /// A non-blank DORTATIA_APPDATA_ROOT wins after trimming; blank or whitespace-only values fall
    /// back to a fixed folder under LocalApplicationData.
    /// </summary>
    private static string ResolveAppDataRoot()
    {
        var overrideRoot = Environment.GetEnvironmentVariable("DORTATIA_APPDATA_ROOT");
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            return overrideRoot.Trim();
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FormularzeSerwisowePHUDortaTia");
    }
}

/// <summary>
/// Mutable settings record whose initializers supply the defaults of a new instance: empty strings
/// and lists, plus fixed titles, terms and numeric limits.
/// </summary>
internal sealed class ProgramSettings
{
    public bool SetupCompleted { get; set; }
    public string ProgramTitle { get; set; } = string.Empty;
    public string BusinessProfile { get; set; } = string.Empty;
    public List<string> EnabledModules { get; set; } = [];
    public string KsefNip { get; set; } = string.Empty;
    public string KsefEnvironment { get; set; } = "PROD";
    public string CompanyName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;
    public string Regon { get; set; } = string.Empty;
    public string FooterNote { get; set; } = string.Empty;
    public string LogoDataUrl { get; set; } = string.Empty;
    public string BackupTargetPath { get; set; } = string.Empty;
    public string BackupDriveLabel { get; set; } = "SYDELIN_BACKUP";
    public string AutoBackupSchedule { get; set; } = "daily-close";
    public int BackupWarningDays { get; set; } = 3;
    public string LastAutoBackupAtIso { get; set; } = string.Empty;
    public string LastAutoBackupPath { get; set; } = string.Empty;
    /// <summary>
    /// The nullable flags start as true but can also hold null, a third state distinct from false.
    /// </summary>
    public bool? ShowSmsReminders { get; set; } = true;
    public int SmsReminderDays { get; set; } = 7;
    public int InactivityLockMinutes { get; set; } = 30;
    public bool? ShowLogoOnPrint { get; set; } = true;
    public bool? ShowQrOnHandoverPrint { get; set; } = true;
    public bool? ShowIntakeTermsOnPrint { get; set; } = true;
    public string IntakeTermsPlacement { get; set; } = "second-page";
    public string IntakePrintNote { get; set; } = string.Empty;
    public string IntakeTermsText { get; set; } = string.Empty;
    public string HandoverPrintNote { get; set; } = string.Empty;
    public string ReviewQrUrl { get; set; } = string.Empty;
    public string ReviewQrImageUrl { get; set; } = string.Empty;
    public string HandoverQrPosition { get; set; } = "left";
    public string IntakeLogoPosition { get; set; } = "right";
    public string HandoverLogoPosition { get; set; } = "right";
    public string HelpCreator { get; set; } = string.Empty;
    public string ContractPrintTitle { get; set; } = "UMOWA SERWISOWA";
    public string ContractDefaultTerms { get; set; } = "Warunki wykonania usługi i rozliczenia zgodne z ustaleniami stron.";
    public string ContractConfirmationText { get; set; } = "Strony potwierdzają zapoznanie się z treścią dokumentu i przyjęcie wpisanych ustaleń.";
    public string WarrantyPrintTitle { get; set; } = "KARTA GWARANCYJNA";
    public string WarrantyDefaultTerms { get; set; } = "Gwarancja obejmuje wyłącznie zakres wskazany na karcie. Nie obejmuje uszkodzeń mechanicznych, zalania ani skutków ingerencji osób nieuprawnionych.";
    public int WarrantyDefaultPeriodMonths { get; set; } = 3;
    public List<TypeCategoryDefinition> IntakeTypeCategories { get; set; } = [];
    public List<string> IntakeTypeOptions { get; set; } = [];
    public List<string> IntakeAccessoryOptions { get; set; } = [];
    public List<string> IntakePackagingOptions { get; set; } = [];
    public List<string> IntakeWarrantyOptions { get; set; } = [];
    public List<string> HandoverWarrantyOptions { get; set; } = [];
    public List<string> CommonFaults { get; set; } = [];
    public List<string> CommonRepairs { get; set; } = [];
    public List<string> RecordTags { get; set; } = [];
    public List<DeviceTypeProfile> DeviceTypeProfiles { get; set; } = [];
    public List<string> IntakePrintSectionOrder { get; set; } = [];
    public List<string> HandoverPrintSectionOrder { get; set; } = [];
    public List<BuiltInFormDefinition> BuiltInForms { get; set; } = [];
    public List<CustomFormDefinition> CustomForms { get; set; } = [];
}

/// <summary>
/// Holds a purchase invoice with its totals and import counters; Items and DocumentItems are two
/// separate lists of the same line type.
/// </summary>
internal sealed class PurchaseInvoice
{
    public string Id { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public string KsefNumber { get; set; } = string.Empty;
    public string InvoiceHash { get; set; } = string.Empty;
    public string KsefEnvironment { get; set; } = "PROD";
    public string IssueDateIso { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierNip { get; set; } = string.Empty;
    /// <summary>
    /// Stored as given; nothing here sums the line prices into it.
    /// </summary>
    public decimal GrossTotal { get; set; }
    public string Source { get; set; } = "manual";
    public string Status { get; set; } = "received";
    public string ImportedAtIso { get; set; } = string.Empty;
    public string ImportedBy { get; set; } = string.Empty;
    public int AddedItems { get; set; }
    public int UpdatedItems { get; set; }
    public List<PurchaseInvoiceLine> Items { get; set; } = [];
    public List<PurchaseInvoiceLine> DocumentItems { get; set; } = [];
}

/// <summary>
/// One invoice line; defaults are unit "szt." and a VAT rate of 23, and GrossPrice is not computed
/// from NetPrice and VatRate in this class.
/// </summary>
internal sealed class PurchaseInvoiceLine
{
    public string SourceLineId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Unit { get; set; } = "szt.";
    public decimal Quantity { get; set; }
    public decimal NetPrice { get; set; }
    public decimal VatRate { get; set; } = 23m;
    public decimal GrossPrice { get; set; }
    public decimal SalePrice { get; set; }
}

/*
 * Declares the data shapes used for user accounts, user edit and delete requests, status updates
 * and category lists, plus a WPF window that hosts a WebView2 browser. UserAccount is the full
 * stored record with salt and hash fields and permission flags. UserSummary is an init-only view
 * that carries no salt or hash values and only reports whether a security question is set. The
 * window creates its browser control in the constructor but attaches the supplied WebView2
 * environment only when EnsureInitializedAsync is awaited, which must happen before CoreWebView2
 * is used.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace LanmeZa;

internal sealed record StatusUpdateRequest(string NumerZlecenia, string Status, string Note);


internal sealed class TypeCategoryDefinition
{
    public string Name { get; set; } = string.Empty;

    public List<string> Items { get; set; } = [];
}

internal sealed class UserAccount
{
    public string Id { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PasswordSaltBase64 { get; set; } = string.Empty;
    public string PasswordHashBase64 { get; set; } = string.Empty;
    public string SecurityQuestion { get; set; } = string.Empty;
    public string SecurityAnswerSaltBase64 { get; set; } = string.Empty;
    public string SecurityAnswerHashBase64 { get; set; } = string.Empty;
    public string RecoveryCodeSaltBase64 { get; set; } = string.Empty;
    public string RecoveryCodeHashBase64 { get; set; } = string.Empty;
    /// <summary>
    /// Expiry and timestamps are plain strings rather than DateTime values, so an empty string is
    /// the unset state.
    /// </summary>
    public string RecoveryCodeExpiresAtIso { get; set; } = string.Empty;
    /// <summary>
    /// A new account starts with IsAdmin and Active set to true, while every Can... permission
    /// starts false until assigned.
    /// </summary>
    public bool IsAdmin { get; set; } = true;
    public bool Active { get; set; } = true;
    public bool CanManageInventory { get; set; }
    public bool CanManageBackups { get; set; }
    public bool CanDeleteData { get; set; }
    public bool CanEditIssuedRecords { get; set; }
    public bool CanManageSettings { get; set; }
    public bool CanEditTemplates { get; set; }
    public bool CanDeleteDocuments { get; set; }
    public string CreatedAtIso { get; set; } = string.Empty;
    public string UpdatedAtIso { get; set; } = string.Empty;
}

internal sealed class UserSummary
{
    public string Id { get; init; } = string.Empty;
    public string Login { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsAdmin { get; init; }
    public bool Active { get; init; }
    public bool HasSecurityQuestion { get; init; }
    public bool CanManageInventory { get; init; }
    public bool CanManageBackups { get; init; }
    public bool CanDeleteData { get; init; }
    public bool CanEditIssuedRecords { get; init; }
    public bool CanManageSettings { get; init; }
    public bool CanEditTemplates { get; init; }
    public bool CanDeleteDocuments { get; init; }
    public string SecurityQuestion { get; init; } = string.Empty;
    public string UpdatedAtText { get; init; } = string.Empty;
}

/// <summary>
/// The last three permission flags default to false, so a caller passing only the first twelve
/// arguments saves an account without settings, template or document-deletion rights.
/// </summary>
internal sealed record UserSaveRequest(
    string Id,
    string Login,
    string DisplayName,
    string Password,
    bool IsAdmin,
    bool Active,
    string SecurityQuestion,
    string SecurityAnswer,
    bool CanManageInventory,
    bool CanManageBackups,
    bool CanDeleteData,
    bool CanEditIssuedRecords,
    bool CanManageSettings = false,
    bool CanEditTemplates = false,
    bool CanDeleteDocuments = false);
internal sealed record UserDeleteRequest(string UserId);

internal sealed class WebViewHostWindow : Window
{
    /// <summary>
    /// Kept for EnsureInitializedAsync; the constructor does not use it.
    /// </summary>
    private readonly CoreWebView2Environment _environment;
    private bool _initialized;

    public Microsoft.Web.WebView2.Wpf.WebView2 Browser { get; }

    public WebViewHostWindow(CoreWebView2Environment environment)
    {
        _environment = environment;
        Title = "Podgląd dokumentu - Sydelin";
        Icon = SydelinAppIcon.Load();
        Width = 1000;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // As the only child of a Grid, the browser stretches to fill the window's client area.
        Browser = new Microsoft.Web.WebView2.Wpf.WebView2();

        var grid = new System.Windows.Controls.Grid();
        grid.Children.Add(Browser);
        Content = grid;
    }

    /// <summary>
    /// After the first successful call, later calls return at once. _initialized is set only after
    /// EnsureCoreWebView2Async completes, so a call that throws leaves the flag false and the next
    /// call tries again.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        if (_initialized)
        {
            return;
        }

        await Browser.EnsureCoreWebView2Async(_environment);
        // CoreWebView2 exists only after the await, so this setting cannot be applied any earlier.
        Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        _initialized = true;
    }
}

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanmeZa;

/// <summary>
/// API routes for settings, document templates, backups, help and licence.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapSettingsRoutes()
    {
        MapGet("settings", _ => _databaseService.GetSettings());
        MapWrite("settings/save", request =>
        {
            Require(request.CurrentUser.CanManageSettings, "Nie masz uprawnienia do zmiany ustawień.");
            return _databaseService.SaveSettings(request.Read<JsonObject>());
        });
        MapWrite("settings/templates", request =>
        {
            Require(request.CurrentUser.CanEditTemplates, "Nie masz uprawnienia do edycji szablonów dokumentów.");
            return _databaseService.SaveDocumentTemplates(request.Read<DocumentTemplatesRequest>());
        });

        MapGet("app-info", _ =>
        {
            var settings = _databaseService.GetSettings();
            var backupStatus = _databaseService.GetBackupStatus();
            return new AppInfoResponse
            {
                DatabasePath = _databaseService.DatabaseRoot,
                BackupPath = backupStatus.TargetPath,
                DueReminderCount = _databaseService.GetDueReminders().Count,
                Creator = settings.HelpCreator,
                ProgramTitle = settings.ProgramTitle,
                ProgramVersion = typeof(DatabaseService).Assembly.GetName().Version?.ToString() ?? string.Empty,
                BackupStatus = backupStatus
            };
        });
        MapGet("backup/status", _ => _databaseService.GetBackupStatus());
        // Backups stay allowed when the licence has run out, so this is not a write route.
        MapPost("backup/export", request =>
        {
            Require(request.CurrentUser.CanManageBackups, "Nie masz uprawnienia do kopii zapasowych.");
            // With the backup target present the copy is recorded as the last backup; without it
            // the copy still goes to the fallback folder.
            if (!_databaseService.GetBackupStatus().TargetAvailable)
            {
                return _databaseService.ExportBackup(request.CurrentUser);
            }

            var status = _databaseService.RunScheduledBackup("manual", request.CurrentUser);
            return new BackupExportResponse(status.Message, status.LastBackupPath);
        });
        MapWrite("backup/import", request =>
        {
            Require(request.CurrentUser.CanManageBackups, "Nie masz uprawnienia do kopii zapasowych.");
            try
            {
                return _databaseService.ImportBackup(request.Read<BackupImportRequest>(), request.CurrentUser);
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException)
            {
                throw new ArgumentException("Wybrany plik nie jest kopią zapasową programu (plik zip).");
            }
        });

        // Activation must work when the trial has ended, so it is not a write route.
        MapPost("license/activate", request =>
        {
            try
            {
                return _licenseService.InstallOfflineLicense(request.Read<LicenseActivationRequest>().LicenseJson);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                throw new ArgumentException("Nie udało się odczytać pliku licencji.");
            }
        });
    }
}

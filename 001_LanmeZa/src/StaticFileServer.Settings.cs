namespace LanmeZa;

/// <summary>
/// API routes for settings, document templates, backups, help and licence.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapSettingsRoutes()
    {
        MapGet("settings", _ => _databaseService.GetSettings());
    }
}

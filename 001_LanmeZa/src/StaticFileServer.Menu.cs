namespace LanmeZa;

/// <summary>
/// API routes for menu, dashboard, reminders, calendar, custom forms and tables.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapMenuRoutes()
    {
    }
}

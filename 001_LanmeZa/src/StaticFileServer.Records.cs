namespace LanmeZa;

/// <summary>
/// API routes for intake, records, handover and their printouts.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapRecordRoutes()
    {
    }
}

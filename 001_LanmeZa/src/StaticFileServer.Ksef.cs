namespace LanmeZa;

/// <summary>
/// API routes for KSeF purchase invoice import.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapKsefRoutes()
    {
    }
}

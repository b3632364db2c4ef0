namespace LanmeZa;

/// <summary>
/// API routes for stock, goods, purchase invoices and printed documents.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapInventoryRoutes()
    {
    }
}

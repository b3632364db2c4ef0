/*
 * Immutable client contact record; the client type defaults to "person" and every other field to
 * an empty string.
 */
namespace LanmeZa;

internal sealed class ClientDirectoryEntry
{
    public string Klient { get; init; } = string.Empty;
    public string TypKlienta { get; init; } = "person";
    public string NipKlienta { get; init; } = string.Empty;
    public string Telefon { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
}

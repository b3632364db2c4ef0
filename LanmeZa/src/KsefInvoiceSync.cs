/*
 * Plain data types for syncing invoices from KSeF. A checkpoint keeps the sync window and retry
 * state as ISO-format strings, with the environment defaulting to "PROD". A start record pairs
 * that checkpoint with a flag saying whether to fetch. An import result holds the invoices plus
 * truncation and already-current flags.
 */
namespace LanmeZa;

internal sealed class KsefInvoiceSyncCheckpoint { public bool InProgress { get; set; } public string Nip { get; set; } = string.Empty; public string Environment { get; set; } = "PROD"; public string NextFromIso { get; set; } = string.Empty; public string TargetThroughIso { get; set; } = string.Empty; public string CompletedThroughIso { get; set; } = string.Empty; public string RetryUntilUtcIso { get; set; } = string.Empty; public string LastCompletedAtUtcIso { get; set; } = string.Empty; }
internal sealed record KsefInvoiceSyncStart(KsefInvoiceSyncCheckpoint Checkpoint, bool ShouldFetch);
/// <summary>
/// Carries an optional retry delay next to the message, so a caller catching a rate limit can tell
/// an absent delay (null) from a given one.
/// </summary>
internal sealed class KsefRateLimitException : InvalidOperationException { public TimeSpan? RetryAfter { get; } public KsefRateLimitException(string message, TimeSpan? retryAfter) : base(message) { RetryAfter = retryAfter; } }
internal sealed record KsefInvoiceImportResult(List<PurchaseInvoice> Invoices, bool Truncated, bool AlreadyCurrent = false);

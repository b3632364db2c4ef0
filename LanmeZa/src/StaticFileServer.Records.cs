using QRCoder;

namespace LanmeZa;

/// <summary>
/// QR image for a printout: the encoded text and a PNG as a data URL the page can put into an img.
/// </summary>
internal sealed record QrImageResponse(string Text, string DataUrl);

/// <summary>
/// API routes for intake, records, handover and their printouts.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapRecordRoutes()
    {
        MapWrite("records/intake", request => _databaseService.SaveIntake(request.Read<IntakeSaveRequest>(), request.CurrentUser));
        MapGet("records", request => _databaseService.GetRecords(request.QueryValue("query")));
        MapGet("records/get", request => _databaseService.GetRecord(request.QueryValue("numer"))
            ?? throw new ArgumentException("Nie znaleziono zlecenia."));
        MapWrite("records/status", request => _databaseService.UpdateStatus(request.Read<StatusUpdateRequest>(), request.CurrentUser));
        MapGet("records/history", request => _databaseService.GetRecordHistory(request.QueryValue("numer")));
        MapWrite("records/metadata", request => _databaseService.SaveRecordMetadata(request.Read<RecordMetadataSaveRequest>(), request.CurrentUser));
        MapGet("records/private-note", request => _databaseService.GetRecordPrivateNote(request.QueryValue("numer"), request.CurrentUser));
        MapWrite("records/reminder", request => _databaseService.SaveRecordReminder(request.Read<RecordReminderSaveRequest>(), request.CurrentUser));
        MapWrite("records/handover", request => _databaseService.SaveHandover(request.Read<HandoverSaveRequest>(), request.CurrentUser));
        MapGet("clients", _ => _databaseService.GetClientDirectory());
        MapGet("qr", request => BuildQrImage(request.QueryValue("text")));
    }

    /// <summary>
    /// Encodes the text (e.g. the review link of the handover printout) as a PNG QR code.
    /// </summary>
    private static QrImageResponse BuildQrImage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Brak tekstu do zakodowania w kodzie QR.");
        }

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text.Trim(), QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        return new QrImageResponse(text.Trim(), "data:image/png;base64," + Convert.ToBase64String(png));
    }
}

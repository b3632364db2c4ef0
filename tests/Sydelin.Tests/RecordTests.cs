/*
 * Covers service records over HTTP: intake, search and opening, status changes with history,
 * metadata and private notes, reminders, handover, QR images, edit rights on issued records,
 * refused input and the expired trial. Intake and Handover build complete requests that tests vary
 * with named arguments or a with expression, so each test changes only the field it checks. Every
 * test uses a fresh TestHost with a registered admin, and a record needs an intake before
 * handover, status, metadata or reminder calls can refer to it.
 */
using System.Net;
using LanmeZa;

namespace Sydelin.Tests;

public sealed class RecordTests
{
    /// <summary>
    /// DataPlik is set to the same value as DataPrzyjecia, and every field checked when a record is
    /// opened is filled.
    /// </summary>
    private static IntakeSaveRequest Intake(string numer, string klient = "Anna Nowak", string data = "2026-12-10") => new()
    {
        NumerZlecenia = numer,
        DataPrzyjecia = data,
        DataPlik = data,
        Klient = klient,
        TypKlienta = "company",
        NipKlienta = "5260001246",
        Telefon = "600100200",
        Typ = "Laptop",
        Producent = "Lenovo",
        Model = "T480",
        NumerSeryjny = "PF-1XK9",
        Usterka = "Nie ładuje baterii",
        EstimatedRepairPrice = 150m,
        Tag = "Pilne",
        DeviceFields = new Dictionary<string, string> { ["RAM"] = "16 GB" }
    };

    /// <summary>
    /// Positional request; the handover date becomes the record's end date in the handover test.
    /// </summary>
    private static HandoverSaveRequest Handover(string numer) =>
        new(numer, "2026-12-14", "2026-12-14", "Anna Nowak", "600100200", "", "Laptop", "3 miesiace", "Wymiana gniazda", "", false, "");

    [Fact]
    public async Task IntakeIsListedFoundBySearchAndOpened()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();

        var saved = await host.PostOk<SaveResponse>("records/intake", Intake("2026-12-0001"));
        // A new intake starts with the status "W serwisie".
        Assert.Equal("W serwisie", saved.Record!.Status);
        await host.PostOk<SaveResponse>("records/intake", Intake("2026-12-0002", "Jan Kowalski"));

        Assert.Equal(2, (await host.GetOk<List<ServiceRecordSummary>>("records")).Count);
        // Search ignores case: the lower-case query matches the client.
        var found = Assert.Single(await host.GetOk<List<ServiceRecordSummary>>("records?query=" + Uri.EscapeDataString("kowalski")));
        Assert.Equal("2026-12-0002", found.NumerZlecenia);
        // No match gives an empty list, not an error.
        Assert.Empty(await host.GetOk<List<ServiceRecordSummary>>("records?query=brak-takiego"));

        var opened = await host.GetOk<ServiceRecordSummary>("records/get?numer=2026-12-0001");
        // The request's Typ comes back as TypSprzetu.
        Assert.Equal(("Anna Nowak", "company", "5260001246", "Laptop", "2026-12-10"), (opened.Klient, opened.TypKlienta, opened.NipKlienta, opened.TypSprzetu, opened.DataPrzyjecia));
        Assert.Equal(("16 GB", "Pilne", 150m), (opened.DeviceFields["RAM"], opened.Tag, opened.EstimatedRepairPrice));
        // The two intakes share serial number and fault, and the first record opened is flagged
        // with the repeated-issue warning.
        Assert.True(opened.RepeatedIssueWarning);

        var clients = await host.GetOk<List<ClientDirectoryEntry>>("clients");
        // The intake's client and phone also appear in the client directory.
        Assert.Contains(clients, client => client.Klient == "Anna Nowak" && client.Telefon == "600100200");
    }

    [Fact]
    public async Task StatusChangeIsWrittenToHistory()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));

        // The status key "issued" is shown as "Wydane".
        var changed = await host.PostOk<ServiceRecordSummary>("records/status", new StatusUpdateRequest("Z1", "issued", "Klient odebrał"));
        Assert.Equal("Wydane", changed.Status);

        var entry = (await host.GetOk<List<RecordHistoryEntry>>("records/history?numer=Z1"))[0];
        // The first history entry records the status labels before and after, the note, and the
        // admin's display name.
        Assert.Equal(("Zmiana statusu", "W serwisie", "Wydane", "Klient odebrał", "Administrator"), (entry.Action, entry.From, entry.To, entry.Note, entry.User));
        // An unknown status key is refused.
        await TestHost.ReadError(await host.Post("records/status", new StatusUpdateRequest("Z1", "zgubione", "")), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task MetadataIsSavedAndThePrivateNoteIsSeenOnlyByItsAuthor()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));

        var saved = await host.PostOk<ServiceRecordSummary>("records/metadata", new RecordMetadataSaveRequest("Z1", "VIP", "Czeka na baterię", "2026-12-20T10:00",
            new Dictionary<string, string> { ["Dysk"] = "SSD 512" }, "Klient marudny"));
        // The planned time comes back formatted as dd.MM.yyyy HH:mm.
        Assert.Equal(("VIP", "Czeka na baterię", "20.12.2026 10:00", "SSD 512"), (saved.Tag, saved.InternalNote, saved.PlannedAtText, saved.DeviceFields["Dysk"]));
        Assert.Equal("Czeka na baterię", (await host.GetOk<ServiceRecordSummary>("records/get?numer=Z1")).InternalNote);

        // The author reads the private note; another user gets an empty note, not an error.
        Assert.Equal("Klient marudny", (await host.GetOk<RecordPrivateNoteResponse>("records/private-note?numer=Z1")).Note);
        var jan = await host.LoginAsNewUser("jan");
        Assert.Equal("", (await host.GetOk<RecordPrivateNoteResponse>("records/private-note?numer=Z1", jan)).Note);
    }

    [Fact]
    public async Task DueCustomReminderIsListed()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));

        // Five minutes in the past, so the reminder is already due.
        var past = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm");
        var saved = await host.PostOk<ServiceRecordSummary>("records/reminder", new RecordReminderSaveRequest("Z1", past, "Zadzwonić o części"));
        Assert.True(saved.CustomReminderPending);

        var reminder = Assert.Single(host.Database.GetDueReminders());
        Assert.Equal(("Z1", "custom", "Zadzwonić o części"), (reminder.NumerZlecenia, reminder.Type, reminder.Message));
        // "jutro" is not a date-time, so the reminder is refused.
        await TestHost.ReadError(await host.Post("records/reminder", new RecordReminderSaveRequest("Z1", "jutro", "")), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task HandoverIssuesTheRecord()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));

        // The with expression marks a pickup without repair and gives its reason.
        var saved = await host.PostOk<SaveResponse>("records/handover", Handover("Z1") with { PickupWithoutRepair = true, RepairRefusalReason = "Za drogo" });
        Assert.Equal(("Wydane", true), (saved.Record!.Status, saved.Record.HasHandover));

        var opened = await host.GetOk<ServiceRecordSummary>("records/get?numer=Z1");
        // The end date comes from the handover date, and Wystawil is the admin's display name.
        Assert.Equal(("Wydane", "issued", "2026-12-14", "Administrator"), (opened.Status, opened.StatusKey, opened.DataZakonczenia, opened.Wystawil));
        Assert.True(opened.PickupWithoutRepair);
        Assert.Equal("Za drogo", opened.RepairRefusalReason);
    }

    [Fact]
    public async Task PrintViewGetsAQrImageOfTheReviewLink()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();

        // The query is escaped so '&' travels as part of the text.
        var qr = await host.GetOk<QrImageResponse>("qr?text=" + Uri.EscapeDataString("https://opinie.example/serwis?a=1&b=2"));
        Assert.Equal("https://opinie.example/serwis?a=1&b=2", qr.Text);
        Assert.StartsWith("data:image/png;base64,", qr.DataUrl);
        var png = Convert.FromBase64String(qr.DataUrl["data:image/png;base64,".Length..]);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
        // An empty text is refused with 400.
        await TestHost.ReadError(await host.Client.GetAsync("api/qr?text="), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task IssuedRecordIsEditedOnlyWithThePermission()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));
        await host.PostOk<SaveResponse>("records/handover", Handover("Z1"));

        var jan = await host.LoginAsNewUser("jan");
        // A user without the right gets 403 mentioning "wydane", and the record stays unchanged.
        var refusal = await TestHost.ReadError(await host.Post("records/intake", Intake("Z1", "Anna Zmieniona"), jan), HttpStatusCode.Forbidden);
        Assert.Contains("wydane", refusal);
        Assert.Equal("Anna Nowak", (await host.GetOk<ServiceRecordSummary>("records/get?numer=Z1")).Klient);

        // This user may edit issued records.
        var ewa = await host.LoginAsNewUser("ewa", canEditIssuedRecords: true);
        var edited = await host.PostOk<SaveResponse>("records/intake", Intake("Z1", "Anna Zmieniona"), ewa);
        // The edit keeps the issued status and marks the intake as edited.
        Assert.Equal(("Anna Zmieniona", "Wydane", true), (edited.Record!.Klient, edited.Record.Status, edited.Record.IntakeEdited));
    }

    [Fact]
    public async Task BadIntakesAndHandoversAreRefused()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();

        // A handover for an unsaved number is refused with this exact message.
        Assert.Equal("Najpierw wybierz zlecenie zapisane w kartotece.",
            await TestHost.ReadError(await host.Post("records/handover", Handover("NIEMA")), HttpStatusCode.BadRequest));
        // A whitespace-only client, an impossible date and an empty number are each refused.
        await TestHost.ReadError(await host.Post("records/intake", Intake("Z1", klient: " ")), HttpStatusCode.BadRequest);
        Assert.Contains("datę przyjęcia", await TestHost.ReadError(await host.Post("records/intake", Intake("Z1", data: "32.13.2026")), HttpStatusCode.BadRequest));
        await TestHost.ReadError(await host.Post("records/intake", Intake("")), HttpStatusCode.BadRequest);
        // Opening a record that does not exist gives 400.
        await TestHost.ReadError(await host.Client.GetAsync("api/records/get?numer=Z1"), HttpStatusCode.BadRequest);
        // None of the refused requests stored a record.
        Assert.Empty(await host.GetOk<List<ServiceRecordSummary>>("records"));
    }

    [Fact]
    public async Task ExpiredTrialRefusesSavesButKeepsRecordsReadable()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<SaveResponse>("records/intake", Intake("Z1"));

        // Expiring the trial blocks saves but not reads.
        host.ExpireTrial();

        // Saving is refused with 403 and a message saying the trial has expired; handovers are
        // refused the same way.
        var refusal = await TestHost.ReadError(await host.Post("records/intake", Intake("Z2")), HttpStatusCode.Forbidden);
        Assert.Contains("okres próbny wygasł", refusal);
        await TestHost.ReadError(await host.Post("records/handover", Handover("Z1")), HttpStatusCode.Forbidden);
        // The record saved before expiry can still be listed and opened.
        Assert.Equal("Z1", Assert.Single(await host.GetOk<List<ServiceRecordSummary>>("records")).NumerZlecenia);
        Assert.Equal("W serwisie", (await host.GetOk<ServiceRecordSummary>("records/get?numer=Z1")).Status);
    }
}

/*
 * Exercises the dashboard, reminders, the per-user calendar, custom forms and custom tables over
 * HTTP, each test on a fresh TestHost. Records are seeded straight through host.Database by
 * AddIntake and AddHandover; they skip HTTP, date the intake twelve days back and the handover a
 * chosen number of days back. Reminder and dashboard counts depend on those offsets. Custom forms
 * live in the settings document, so AddReturnForm must run before entries are saved. Users made by
 * LoginAsNewUser get their own client; calls without one act as the registered admin.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanmeZa;

namespace Sydelin.Tests;

public sealed class MenuTests
{
    [Fact]
    public async Task DashboardCountsRecordsRemindersAndTodaysCalendarItems()
    {
        using var host = new TestHost();
        // The admin summary is passed to the direct database calls as the acting user.
        var admin = (await host.RegisterAdmin()).CurrentUser!;
        // The tag "Brak kontaktu" is what the no-contact count is expected to pick up.
        AddIntake(host, admin, "ZL-001", "Anna Nowak", "Brak kontaktu");
        AddIntake(host, admin, "ZL-002", "Jan Kowalski");
        // A handover ten days ago issues ZL-002, leaving ZL-001 as the only open record.
        AddHandover(host, admin, "ZL-002", "Jan Kowalski", daysAgo: 10);
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        await host.PostOk<CalendarItem>("calendar/save", new CalendarItemSaveRequest("", "", "Wizyta", "Klient po odbiór", today + "T15:00", "", false));
        // A second item for today, already marked done.
        await host.PostOk<CalendarItem>("calendar/save", new CalendarItemSaveRequest("", "", "Zadanie", "Zrobione", today, "", true));

        var dashboard = await host.GetOk<DashboardResponse>("dashboard");

        // Each count is 1: ZL-001 open, ZL-002 issued, its ten-day-old handover gives the due
        // reminder, the tag gives no-contact, and only the undone calendar item counts as planned.
        Assert.Equal(1, dashboard.OpenCount);
        Assert.Equal(1, dashboard.IssuedCount);
        Assert.Equal(1, dashboard.DueReminderCount);
        Assert.Equal(1, dashboard.NoContactCount);
        Assert.Equal(1, dashboard.PlannedTodayCount);
        // A fresh host starts in the trial state.
        Assert.Equal("trial", (await host.GetOk<LicenseStatusResponse>("license")).Status);
    }

    [Fact]
    public async Task AcknowledgedRemindersLeaveTheList()
    {
        using var host = new TestHost();
        var admin = (await host.RegisterAdmin()).CurrentUser!;
        AddIntake(host, admin, "ZL-001", "Anna Nowak");
        // A handover ten days back is old enough for a follow-up reminder; the two-day-old one
        // below is not.
        AddHandover(host, admin, "ZL-001", "Anna Nowak", daysAgo: 10);
        AddIntake(host, admin, "ZL-002", "Jan Kowalski");
        AddHandover(host, admin, "ZL-002", "Jan Kowalski", daysAgo: 2);
        AddIntake(host, admin, "ZL-003", "Ewa Lis");
        // Custom reminder one hour in the past, so it is already due.
        host.Database.SaveRecordReminder(new RecordReminderSaveRequest("ZL-003", DateTime.Now.AddHours(-1).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture), "Oddzwonić"), admin);

        var due = await host.GetOk<List<ReminderItem>>("reminders");
        // ZL-002 is absent, and the phone number comes from AddIntake.
        Assert.Equal(["ZL-001 follow-up Anna Nowak 500100200", "ZL-003 custom Ewa Lis 500100200"],
            due.Select(item => $"{item.NumerZlecenia} {item.Type} {item.Klient} {item.Telefon}").Order());

        // Acknowledging by record number and reminder type removes only that reminder.
        await host.PostOk<ApiMessageResponse>("reminders/acknowledge", new ReminderActionRequest("ZL-001", "follow-up"));
        Assert.Equal(["ZL-003 custom"], (await host.GetOk<List<ReminderItem>>("reminders")).Select(item => $"{item.NumerZlecenia} {item.Type}"));
        await host.PostOk<ApiMessageResponse>("reminders/acknowledge", new ReminderActionRequest("ZL-003", "custom"));
        Assert.Empty(await host.GetOk<List<ReminderItem>>("reminders"));
    }

    [Fact]
    public async Task CalendarItemsAreSavedEditedAndDeletedPerUserAndTheOldCalendarGoesOnce()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var legacy = new List<CalendarItem> { new() { Id = "stary-1", Type = "Zadanie", Title = "Stary wpis", DateIso = "2026-01-05" } };
        // Writes the old shared calendar file before anyone reads the calendar.
        File.WriteAllText(LegacyCalendarPath(host), JsonSerializer.Serialize(legacy, TestHost.Json));
        var jan = await host.LoginAsNewUser("jan");
        // The non-admin user sees none of the old entries.
        Assert.Empty(await host.GetOk<List<CalendarItem>>("calendar", jan));

        // An empty id creates a new item with a generated id.
        var saved = await host.PostOk<CalendarItem>("calendar/save", new CalendarItemSaveRequest("", "ZL-001", "Wizyta", "Odbiór laptopa", "2026-12-20T10:00", "Zadzwonić wcześniej", false));
        Assert.False(string.IsNullOrEmpty(saved.Id));
        // Sending the same id edits the item; the date may be date-only.
        var edited = await host.PostOk<CalendarItem>("calendar/save", new CalendarItemSaveRequest(saved.Id, "ZL-001", "Wizyta", "Odbiór laptopa Dell", "2026-12-21", "", true));
        Assert.Equal(saved.Id, edited.Id);

        var items = await host.GetOk<List<CalendarItem>>("calendar");
        // The admin sees the old entry followed by the saved one, with its edited title and Done
        // flag.
        Assert.Equal(["stary-1 Stary wpis False", $"{saved.Id} Odbiór laptopa Dell True"], items.Select(item => $"{item.Id} {item.Title} {item.Done}"));
        Assert.Equal("ZL-001", items[1].NumerZlecenia);
        // The other user's calendar is still empty.
        Assert.Empty(await host.GetOk<List<CalendarItem>>("calendar", jan));

        // The imported old entry can be deleted like one's own.
        await host.PostOk<ApiMessageResponse>("calendar/delete", new CalendarDeleteRequest("stary-1"));
        await host.PostOk<ApiMessageResponse>("calendar/delete", new CalendarDeleteRequest(saved.Id));
        Assert.Empty(await host.GetOk<List<CalendarItem>>("calendar"));
        var secondAdmin = await host.LoginAsNewUser("szef", isAdmin: true);
        // A second admin sees nothing, so the old file is not imported again.
        Assert.Empty(await host.GetOk<List<CalendarItem>>("calendar", secondAdmin));
    }

    [Fact]
    public async Task CustomFormEntriesKeepOnlyTheFormsFieldsNewestFirst()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await AddReturnForm(host);

        // "obce" is not one of the form's fields.
        await host.PostOk<ApiMessageResponse>("custom-forms/entries/save", new CustomFormEntrySaveRequest("zwrot", new() { ["klient"] = "Anna", ["powod"] = "Wada", ["obce"] = "x" }));
        // Padded value, to show trimming.
        await host.PostOk<ApiMessageResponse>("custom-forms/entries/save", new CustomFormEntrySaveRequest("zwrot", new() { ["klient"] = " Jan " }));

        var entries = await host.GetOk<List<CustomFormEntry>>("custom-forms/entries?formId=zwrot");
        // Newest first: the unknown key is dropped, " Jan " is trimmed, and the field left out of
        // an entry is stored as empty.
        Assert.Equal(["klient=Jan powod=", "klient=Anna powod=Wada"],
            entries.Select(entry => string.Join(' ', entry.Values.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}={pair.Value}"))));
    }

    [Fact]
    public async Task CustomTableRowsAreRebuiltAfterAColumnIsRemoved()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // An empty id creates the table; its id comes from the name in lower case without the
        // Polish letter, with the space turned into a hyphen.
        var table = await host.PostOk<CustomTableDefinition>("tables/save", new CustomTableSaveRequest("", "Zgłoszenia RMA", ["Numer", "Dostawca", "Status"]));
        Assert.Equal("zgloszenia-rma", table.Id);
        var row = new CustomTableRow { Values = new() { ["Numer"] = "RMA-1", ["Dostawca"] = "ABC", ["Status"] = "wysłane" } };
        // The response carries the table with the ids given to its rows.
        table = await host.PostOk<CustomTableDefinition>("tables/rows", new CustomTableRowsSaveRequest(table.Id, [row]));

        // Same id, new name, and the Dostawca column removed.
        await host.PostOk<CustomTableDefinition>("tables/save", new CustomTableSaveRequest(table.Id, "RMA", ["Numer", "Status"]));
        // Posting the old rows, which still carry Dostawca, makes the server rebuild them against
        // the new columns.
        var rebuilt = await host.PostOk<CustomTableDefinition>("tables/rows", new CustomTableRowsSaveRequest(table.Id, table.Rows));

        // The rebuilt row keeps its id.
        Assert.Equal(table.Rows[0].Id, rebuilt.Rows.Single().Id);
        Assert.Equal(["Numer=RMA-1", "Status=wysłane"], rebuilt.Rows[0].Values.Select(pair => $"{pair.Key}={pair.Value}").Order());
        // Renaming kept the id, so there is still a single table.
        Assert.Equal("RMA", (await host.GetOk<List<CustomTableDefinition>>("tables")).Single().Name);
        await host.PostOk<ApiMessageResponse>("tables/delete", new CustomTableDeleteRequest(table.Id));
        Assert.Empty(await host.GetOk<List<CustomTableDefinition>>("tables"));
    }

    [Fact]
    public async Task UnknownFormsAndTablesWithoutColumnsAreRefused()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await AddReturnForm(host);

        var form = await host.Post("custom-forms/entries/save", new CustomFormEntrySaveRequest("nieznany", new() { ["klient"] = "Anna" }));
        // An unknown formId is refused with this exact message.
        Assert.Equal("Nie znaleziono formularza.", await TestHost.ReadError(form, HttpStatusCode.BadRequest));
        // Nothing was stored under the unknown form.
        Assert.Empty(await host.GetOk<List<CustomFormEntry>>("custom-forms/entries?formId=nieznany"));
        // Blank and whitespace-only names count as no columns.
        var table = await host.Post("tables/save", new CustomTableSaveRequest("", "Pusta", ["", "  "]));
        Assert.Equal("Dodaj przynajmniej jedną kolumnę.", await TestHost.ReadError(table, HttpStatusCode.BadRequest));
        Assert.Empty(await host.GetOk<List<CustomTableDefinition>>("tables"));
    }

    [Fact]
    public async Task AnotherUsersCalendarItemCannotBeDeletedOrEdited()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var jan = await host.LoginAsNewUser("jan");
        // The item is saved through the other user's client, so that user owns it.
        var item = await host.PostOk<CalendarItem>("calendar/save", new CalendarItemSaveRequest("", "", "Zadanie", "Zamówić części", "2026-12-15", "", false), jan);

        // The admin cannot delete another user's item; it is reported as not found.
        var delete = await host.Post("calendar/delete", new CalendarDeleteRequest(item.Id));
        Assert.Equal("Nie znaleziono wpisu kalendarza.", await TestHost.ReadError(delete, HttpStatusCode.BadRequest));
        var edit = await host.Post("calendar/save", new CalendarItemSaveRequest(item.Id, "", "Zadanie", "Przejęte", "2026-12-15", "", true));
        Assert.Equal("Nie znaleziono wpisu kalendarza.", await TestHost.ReadError(edit, HttpStatusCode.BadRequest));
        // The owner's item is unchanged after both refused calls.
        Assert.Equal("Zamówić części", (await host.GetOk<List<CalendarItem>>("calendar", jan)).Single().Title);
        Assert.Empty(await host.GetOk<List<CalendarItem>>("calendar"));
    }

    /// <summary>
    /// Location of the old shared calendar file, under AppDataRoot rather than the database root.
    /// </summary>
    private static string LegacyCalendarPath(TestHost host) => Path.Combine(host.AppDataRoot, "Database", "_system", "calendar.json");

    private static void AddIntake(TestHost host, UserSummary admin, string numer, string klient, string tag = "")
    {
        // Saves straight through the database; the intake is dated twelve days before today and
        // always uses the same phone number.
        host.Database.SaveIntake(new IntakeSaveRequest
        {
            NumerZlecenia = numer,
            DataPrzyjecia = DateTime.Today.AddDays(-12).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Klient = klient,
            Telefon = "500100200",
            Tag = tag
        }, admin);
    }

    private static void AddHandover(TestHost host, UserSummary admin, string numer, string klient, int daysAgo)
    {
        // The handover date is daysAgo days before today, which decides whether a follow-up
        // reminder is due.
        var date = DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        host.Database.SaveHandover(new HandoverSaveRequest(numer, date, "", klient, "500100200", "", "Laptop", "", "Wymiana dysku", "", false, ""), admin);
    }

    /// <summary>
    /// Puts a custom form into the settings through settings/save, as the settings page does.
    /// </summary>
    private static async Task AddReturnForm(TestHost host)
    {
        // The whole settings object is fetched so saving it back keeps every other setting.
        var settings = await host.GetOk<JsonObject>("settings");
        // One form, zwrot, with a required text field klient and a select field powod.
        settings["customForms"] = JsonNode.Parse("""
            [{ "id": "zwrot", "title": "Zwrot towaru", "fields": [
                { "id": "klient", "label": "Klient", "type": "text", "required": true },
                { "id": "powod", "label": "Powód", "type": "select", "options": ["Wada", "Inne"] } ] }]
            """);
        await host.PostOk<JsonElement>("settings/save", settings);
    }
}

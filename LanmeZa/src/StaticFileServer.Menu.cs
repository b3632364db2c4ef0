/*
 * Registers the routes behind the program's menu pages: dashboard, licence status, reminders,
 * calendar, custom form entries and custom tables. Each handler passes straight to DatabaseService
 * or LicenseService. Reads are GET routes and changes are MapWrite POST routes, so every change
 * first passes the licence check, and none of these routes runs without a session.
 */
namespace LanmeZa;

/// <summary>
/// API routes for menu, dashboard, reminders, calendar, custom forms and tables.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapMenuRoutes()
    {
        // CurrentUser cannot throw here, because these routes already require a session.
        MapGet("dashboard", request => _databaseService.GetDashboard(request.CurrentUser));
        MapGet("license", _ => _licenseService.GetStatus());
        MapGet("reminders", _ => _databaseService.GetDueReminders());
        MapWrite("reminders/acknowledge", request => _databaseService.AcknowledgeReminder(request.Read<ReminderActionRequest>()));

        MapGet("calendar", request => _databaseService.GetCalendarItems(request.CurrentUser));
        MapWrite("calendar/save", request => _databaseService.SaveCalendarItem(request.Read<CalendarItemSaveRequest>(), request.CurrentUser));
        MapWrite("calendar/delete", request => _databaseService.DeleteCalendarItem(request.Read<CalendarDeleteRequest>(), request.CurrentUser));

        // formId comes from the query string; when it is absent an empty string is passed on.
        MapGet("custom-forms/entries", request => _databaseService.GetCustomFormEntries(request.QueryValue("formId")));
        MapWrite("custom-forms/entries/save", request => _databaseService.SaveCustomFormEntry(request.Read<CustomFormEntrySaveRequest>()));

        MapGet("tables", _ => _databaseService.GetCustomTables());
        MapWrite("tables/save", request => _databaseService.SaveCustomTable(request.Read<CustomTableSaveRequest>()));
        MapWrite("tables/rows", request => _databaseService.SaveTableRows(request.Read<CustomTableRowsSaveRequest>()));
        MapWrite("tables/delete", request => _databaseService.DeleteCustomTable(request.Read<CustomTableDeleteRequest>()));
    }
}

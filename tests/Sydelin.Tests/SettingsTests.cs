/*
 * Exercises the settings, document-template, app-info, backup and licence endpoints through a
 * TestHost that runs the server over HTTP against a throwaway data root. Each test registers an
 * administrator first, then sends requests as that administrator or as a second user created with
 * chosen permissions. Each test checks both the JSON answers and the files left on disk. Backup
 * tests use the save endpoint to set the backup folder before exporting. Restore tests change data
 * after the export and compare it with what the import brings back.
 */
using System.Net;
using LanmeZa;

namespace Sydelin.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SettingsAreMergedOverTheStoredOnesNormalizedAndReadBack()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The first save sets only the footer and the backup folder, so the later save can show
        // that fields it omits are kept from the stored settings rather than reset to defaults.
        await host.PostOk<ProgramSettings>("settings/save", new { footerNote = "Stopka testowa", backupTargetPath = Path.Combine(host.AppDataRoot, "kopie") });
        // A manual backup stamps the last-backup time, and the value read here is the one the
        // server must keep even though the next save posts its own.
        host.Database.RunScheduledBackup("manual");
        var lastBackup = host.Database.GetSettings().LastAutoBackupAtIso;

        // Keys mix PascalCase and camelCase, so binding must ignore case; the values test
        // trimming, module filtering, the empty-list fallback and removal of blank profile fields.
        await host.PostOk<ProgramSettings>("settings/save", new Dictionary<string, object>
        {
            ["CompanyName"] = "  Serwis Nowak ",
            ["enabledModules"] = new[] { "Inventory", "gry", "calendar" },
            ["recordTags"] = Array.Empty<string>(),
            ["deviceTypeProfiles"] = new[] { new { typeName = "Konsola", fields = new[] { "Pady", " " } } },
            ["inactivityLockMinutes"] = 10,
            ["lastAutoBackupAtIso"] = "2020-01-01T00:00:00",
            ["lastAutoBackupPath"] = "C:\\obca.zip"
        });
        var settings = await host.GetOk<ProgramSettings>("settings");

        Assert.Equal("Serwis Nowak", settings.CompanyName);
        Assert.Equal("Stopka testowa", settings.FooterNote);
        // Module names are lowercased and unknown ones dropped while order is kept: "Inventory"
        // becomes "inventory", "gry" disappears and "calendar" stays.
        Assert.Equal(["inventory", "calendar"], settings.EnabledModules);
        // An empty tag list is not stored as empty; the server falls back to this default set of
        // seven tags.
        Assert.Equal(["Pilne", "Gwarancyjne", "Reklamacja", "VIP", "Brak kontaktu", "Czeka na części", "Czeka na decyzję"], settings.RecordTags);
        // The blank " " field is removed, leaving the profile with "Pady" only.
        Assert.Equal("Konsola: Pady", string.Join("|", settings.DeviceTypeProfiles.Select(profile => profile.TypeName + ": " + string.Join(",", profile.Fields))));
        Assert.Equal(10, settings.InactivityLockMinutes);
        // Backup bookkeeping is owned by the server: the posted time and path are ignored and the
        // values from the earlier backup remain.
        Assert.Equal(lastBackup, settings.LastAutoBackupAtIso);
        Assert.NotEqual("C:\\obca.zip", settings.LastAutoBackupPath);
        // Ensures the backup really recorded a time, so the equality check above cannot pass on
        // two empty values.
        Assert.NotEmpty(lastBackup);
    }

    [Fact]
    public async Task DocumentTemplatesAreSavedIntoTheSettings()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The third argument, the confirmation text, is blank.
        await host.PostOk<ProgramSettings>("settings/templates", new DocumentTemplatesRequest("UMOWA NAPRAWY", "Warunki naprawy.", " ", "GWARANCJA", "Bez zalania.", 12));

        var settings = await host.GetOk<ProgramSettings>("settings");
        // One array comparison reports every field in a single failure; the blank confirmation
        // text is replaced by the default from a fresh ProgramSettings, and the period is compared
        // as text.
        Assert.Equal(["UMOWA NAPRAWY", "Warunki naprawy.", new ProgramSettings().ContractConfirmationText, "GWARANCJA", "Bez zalania.", "12"],
            [settings.ContractPrintTitle, settings.ContractDefaultTerms, settings.ContractConfirmationText, settings.WarrantyPrintTitle, settings.WarrantyDefaultTerms, settings.WarrantyDefaultPeriodMonths.ToString()]);
    }

    [Fact]
    public async Task AppInfoAnswersPathsCreatorTitleVersionAndBackupStatus()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var target = Path.Combine(host.AppDataRoot, "kopie");
        // Only the backup folder is set, and no backup has been made yet.
        await host.PostOk<ProgramSettings>("settings/save", new { backupTargetPath = target });

        var info = await host.GetOk<AppInfoResponse>("app-info");

        Assert.Equal(host.Database.DatabaseRoot, info.DatabasePath);
        Assert.Equal(target, info.BackupPath);
        Assert.Equal(0, info.DueReminderCount);
        Assert.Equal("Zespół Sydelin", info.Creator);
        Assert.Equal("Sydelin", info.ProgramTitle);
        // Only the leading major.minor digits are required, so any further suffix is accepted.
        Assert.Matches(@"^\d+\.\d+", info.ProgramVersion);
        // With no backup made yet, the status warns and reports -1 days rather than a count.
        Assert.True(info.BackupStatus.Warning);
        Assert.Equal(-1, info.BackupStatus.DaysSinceBackup);
    }

    [Fact]
    public async Task ManualBackupIsWrittenToTheBackupPathAndRestoredOverChangedData()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The second user may manage backups but is not an administrator, which decides what a
        // restore by this user brings back.
        var jan = await host.LoginAsNewUser("jan", canManageBackups: true);
        var target = Path.Combine(host.AppDataRoot, "kopie");
        // A file in the system folder named as another user's private notes, used to see whether a
        // restore rewrites it.
        var otherNotes = Path.Combine(host.Database.DatabaseRoot, "_system", "private-notes-ktos.json");
        await host.PostOk<ProgramSettings>("settings/save", new { companyName = "Serwis A", backupTargetPath = target });
        // The notes hold the "before" content at export time.
        File.WriteAllText(otherNotes, "[\"przed\"]");

        var backup = await host.PostOk<BackupExportResponse>("backup/export", new { });
        // The export lands directly in the configured folder and clears the backup warning.
        Assert.Equal(target, Path.GetDirectoryName(backup.FilePath));
        Assert.False((await host.GetOk<BackupStatusResponse>("backup/status")).Warning);
        // The import request is built once from the exported zip and reused for both restores
        // below.
        var import = new BackupImportRequest("kopia.zip", Convert.ToBase64String(File.ReadAllBytes(backup.FilePath)));

        await host.PostOk<ProgramSettings>("settings/save", new { companyName = "Serwis B" });
        File.WriteAllText(otherNotes, "[\"po\"]");
        // Restored by the non-admin user, the shared settings return to the exported company name,
        // but the other user's notes keep their post-export content.
        await host.PostOk<ApiMessageResponse>("backup/import", import, jan);
        Assert.Equal("Serwis A", (await host.GetOk<ProgramSettings>("settings")).CompanyName);
        Assert.Equal("[\"po\"]", File.ReadAllText(otherNotes));

        await host.PostOk<ProgramSettings>("settings/save", new { companyName = "Serwis C" });
        // The same archive restored by the administrator also brings the notes file back to its
        // exported content.
        await host.PostOk<ApiMessageResponse>("backup/import", import);
        Assert.Equal("Serwis A", (await host.GetOk<ProgramSettings>("settings")).CompanyName);
        Assert.Equal("[\"przed\"]", File.ReadAllText(otherNotes));
    }

    [Fact]
    public async Task RestoreOfANonAdministratorsBackupLeavesEveryPageReadable()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var jan = await host.LoginAsNewUser("jan", canManageBackups: true);
        // One service record gives the restored data something to list.
        await host.PostOk<System.Text.Json.JsonElement>("records/intake", new IntakeSaveRequest { NumerZlecenia = "Z1", Klient = "Anna Nowak", DataPrzyjecia = "2026-12-10", DataPlik = "2026-12-10", Typ = "Laptop" });
        // The backup is exported by the non-admin user, so the archive reflects that user's view
        // of the data.
        var backup = await host.PostOk<BackupExportResponse>("backup/export", new { }, jan);

        await host.PostOk<ApiMessageResponse>("backup/import", new BackupImportRequest("kopia.zip", Convert.ToBase64String(File.ReadAllBytes(backup.FilePath))), jan);
        // Each page is fetched as the restoring user; the answers are only read for success, not
        // inspected.
        foreach (var route in new[] { "dashboard", "app-info", "reminders" })
        {
            await TestHost.ReadOk<object>(await jan.GetAsync("api/" + route));
        }

        // The single record survives the export and restore round trip.
        Assert.Equal("Z1", Assert.Single(await host.GetOk<List<ServiceRecordSummary>>("records", jan)).NumerZlecenia);
    }

    [Fact]
    public async Task BackupNowToAFolderThatCannotBeWrittenAnswersAnError()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // A regular file is used as the parent of the backup folder, so the folder cannot be
        // created beneath it.
        var file = Path.Combine(host.AppDataRoot, "plik");
        File.WriteAllText(file, string.Empty);
        await host.PostOk<ProgramSettings>("settings/save", new { backupTargetPath = Path.Combine(file, "kopie") });

        // The failure comes back as a 500 whose message begins with the fixed backup-failure
        // prefix.
        var message = await TestHost.ReadError(await host.Post("backup/export", new { }), HttpStatusCode.InternalServerError);
        Assert.StartsWith("Nie wykonano kopii zapasowej", message);
    }

    [Fact]
    public async Task ScheduledStartBackupIsMadeOnceADayAndSkippedOnClose()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var target = Path.Combine(host.AppDataRoot, "kopie");
        await host.PostOk<ProgramSettings>("settings/save", new { backupTargetPath = target, autoBackupSchedule = "daily-start" });

        // Two start runs and one close run must leave exactly one zip, the one the first run
        // reported: the repeated start is skipped as already done that day and the close run does
        // not match the schedule.
        var first = host.Database.RunScheduledBackup("start");
        host.Database.RunScheduledBackup("start");
        host.Database.RunScheduledBackup("close");

        Assert.Equal([first.LastBackupPath], Directory.GetFiles(target, "backup_*.zip"));
        Assert.False((await host.GetOk<BackupStatusResponse>("backup/status")).Warning);
    }

    [Fact]
    public async Task ForgedOrUnsignedLicenceIsRefusedAndTheTrialStays()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The payload is bound to this machine's device hash with far-off expiry, so only the
        // signature decides the outcome.
        var payload = new LicensePayload { LicenseId = "L-1", CustomerName = "Serwis", ActivatedDeviceHash = LicenseService.GetDeviceHash(), ValidUntilUtc = "2030-01-01T00:00:00Z", OfflineUntilUtc = "2030-01-01T00:00:00Z" };
        // Wraps the same payload with a given signature, serialized with the host's JSON options.
        string Licence(string signature) => System.Text.Json.JsonSerializer.Serialize(new LicenseDocument { Payload = payload, Signature = signature }, TestHost.Json);

        // A well-formed base64 signature that does not verify is reported as an invalid signature.
        var forged = await host.Post("license/activate", new LicenseActivationRequest { LicenseJson = Licence(Convert.ToBase64String(new byte[384])) });
        Assert.Equal("Podpis licencji jest nieprawidlowy.", await TestHost.ReadError(forged, HttpStatusCode.BadRequest));
        // An empty signature gets its own, separate message.
        var unsigned = await host.Post("license/activate", new LicenseActivationRequest { LicenseJson = Licence("") });
        Assert.Equal("Licencja nie zawiera wymaganego podpisu.", await TestHost.ReadError(unsigned, HttpStatusCode.BadRequest));
        // Text that is not JSON is rejected too; only the status code is checked.
        var broken = await host.Post("license/activate", new LicenseActivationRequest { LicenseJson = "to nie jest licencja" });
        await TestHost.ReadError(broken, HttpStatusCode.BadRequest);

        // After all three refusals the licence stays in trial and no licence file is written.
        Assert.Equal("trial", (await host.GetOk<LicenseStatusResponse>("license")).Status);
        Assert.False(File.Exists(Path.Combine(host.AppDataRoot, "License", "license.json")));
    }

    [Fact]
    public async Task SavesAndBackupsNeedTheirPermissionsAndANonZipRestoreChangesNothing()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await host.PostOk<ProgramSettings>("settings/save", new { companyName = "Serwis A" });
        // This user holds only inventory rights, so every settings and backup action below must be
        // forbidden.
        var jan = await host.LoginAsNewUser("jan", canManageInventory: true);

        await TestHost.ReadError(await host.Post("settings/save", new { companyName = "Obcy" }, jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("settings/templates", new DocumentTemplatesRequest("X", "X", "X", "X", "X", 1), jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("backup/export", new { }, jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("backup/import", new BackupImportRequest("a.zip", "UEsDBA=="), jan), HttpStatusCode.Forbidden);
        // The refused export created no default backup folder.
        Assert.False(Directory.Exists(Path.Combine(host.AppDataRoot, "Backups")));

        // Valid base64 of plain text passes transport decoding but is not a zip archive.
        var notZip = new BackupImportRequest("kopia.zip", Convert.ToBase64String("to nie jest zip"u8.ToArray()));
        await TestHost.ReadError(await host.Post("backup/import", notZip), HttpStatusCode.BadRequest);
        var settings = await host.GetOk<ProgramSettings>("settings", jan);
        // The failed restore changed nothing: the company name and the default contract title
        // remain.
        Assert.Equal(["Serwis A", "UMOWA SERWISOWA"], [settings.CompanyName, settings.ContractPrintTitle]);
        // The user list still holds exactly the administrator and the second user.
        Assert.Equal(2, (await host.GetOk<List<UserSummary>>("users")).Count);
    }
}

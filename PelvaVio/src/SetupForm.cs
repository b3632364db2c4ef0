/*
 * Runs a five-page setup wizard that gathers install choices and first-run settings into one
 * shared InstallerOptions object, then runs the installation on the UI thread. The constructor
 * builds a header, a filling host for the pages and a bottom button bar. It creates the input
 * controls before the page builders, which only configure and place them, and then shows page 0.
 * ShowPage switches the visible page and refreshes the buttons through UpdateButtons. Next moves
 * forward, stops on the terms page until the terms are accepted, and on the last page calls
 * InstallNow. InstallNow writes the control values back into the options, calls
 * InstallerEngine.Install with a progress callback, and sets _installed, after which Next closes
 * the window.
 */
using System.Diagnostics;

namespace PelvaVio;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Options passed in by the caller. Their values fill the controls, and ReadOptionsFromForm
    /// writes the final choices back into this same instance before the install.
    /// </summary>
    private readonly InstallerOptions _options;
    /// <summary>
    /// Pages in display order: welcome, terms, path, config, tutorial. Index 1 is the page
    /// NextButtonClick checks for acceptance, and the last index starts the install.
    /// </summary>
    private readonly Panel[] _pages;
    private readonly Button _backButton;
    private readonly Button _nextButton;
    private readonly Button _cancelButton;
    private readonly CheckBox _termsCheckBox;
    private readonly TextBox _installPathTextBox;
    private readonly CheckBox _desktopShortcutCheckBox;
    private readonly CheckBox _startMenuShortcutCheckBox;
    private readonly CheckBox _runAfterInstallCheckBox;
    private readonly CheckBox _webView2CheckBox;
    private readonly TextBox _backupLabelTextBox;
    private readonly ComboBox _backupScheduleComboBox;
    private readonly NumericUpDown _warningDaysNumeric;
    private readonly TextBox _companyNameTextBox;
    private readonly TextBox _addressTextBox;
    private readonly TextBox _phoneTextBox;
    private readonly TextBox _nipTextBox;
    private readonly TextBox _regonTextBox;
    private readonly ProgressBar _progressBar;
    private readonly Label _progressLabel;
    /// <summary>
    /// Index of the visible page. Only ShowPage changes it, after checking the range.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Set only after InstallerEngine.Install returns without throwing. From then on Next closes
    /// the form, Back is disabled, Cancel is hidden and the window may close.
    /// </summary>
    private bool _installed;

    public SetupForm(InstallerOptions options)
    {
        _options = options;
        Text = "Instalator - Sydelin";
        // Uses the icon associated with the running executable as the window icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 820;
        Height = 610;
        MinimumSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;

        Panel header = BuildHeader();
        Controls.Add(header);

        Panel contentHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 18, 26, 14) };
        Controls.Add(contentHost);
        // Bringing the host to the front makes it docked last, so it fills only the space the top
        // header and bottom bar leave.
        contentHost.BringToFront();

        Panel navigation = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(16, 10, 16, 10), BackColor = Color.FromArgb(248, 250, 252) };
        Controls.Add(navigation);
        // The bottom bar is sent to the back, so it is docked first and its 58 pixels are taken
        // from the bottom before the content panel fills what remains.
        navigation.SendToBack();

        // Right-to-left flow puts the first button added at the far right. Read left to right, the
        // bar therefore shows Wstecz, Anuluj, Dalej.
        FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        navigation.Controls.Add(buttons);

        _nextButton = new Button { Text = "Dalej", Width = 120, Height = 34 };
        _nextButton.Click += NextButtonClick;
        buttons.Controls.Add(_nextButton);

        _cancelButton = new Button { Text = "Anuluj", Width = 100, Height = 34 };
        _cancelButton.Click += (_, _) => Close();
        // The close box and Alt+F4 are refused while the install runs, as Anuluj is then disabled.
        FormClosing += (_, e) => e.Cancel = !_cancelButton.Enabled && !_installed;
        buttons.Controls.Add(_cancelButton);

        _backButton = new Button { Text = "Wstecz", Width = 100, Height = 34 };
        // On page 0 this passes -1, which ShowPage ignores. UpdateButtons also disables Back
        // there.
        _backButton.Click += (_, _) => ShowPage(_pageIndex - 1);
        buttons.Controls.Add(_backButton);

        // These readonly controls must exist before the page builders below run, because the
        // builders set their text and position and add them to pages.
        _termsCheckBox = new CheckBox();
        _installPathTextBox = new TextBox();
        _desktopShortcutCheckBox = new CheckBox();
        _startMenuShortcutCheckBox = new CheckBox();
        _runAfterInstallCheckBox = new CheckBox();
        _webView2CheckBox = new CheckBox();
        _backupLabelTextBox = new TextBox();
        _backupScheduleComboBox = new ComboBox();
        _warningDaysNumeric = new NumericUpDown();
        _companyNameTextBox = new TextBox();
        _addressTextBox = new TextBox();
        _phoneTextBox = new TextBox();
        _nipTextBox = new TextBox();
        _regonTextBox = new TextBox();
        _progressBar = new ProgressBar();
        _progressLabel = new Label();

        // The array order fixes the page indices. NextButtonClick tests index 1 for the terms, so
        // moving the terms page needs that check changed too.
        _pages =
        [
            BuildWelcomePage(),
            BuildTermsPage(),
            BuildPathPage(),
            BuildConfigPage(),
            BuildTutorialPage()
        ];

        // All pages fill the same host one on top of another. ShowPage keeps only one of them
        // visible.
        foreach (Panel page in _pages)
        {
            page.Dock = DockStyle.Fill;
            contentHost.Controls.Add(page);
        }

        // Shows the welcome page and sets the Next text and the Back state for index 0.
        ShowPage(0);
    }

    /// <summary>
    /// Builds the fixed top banner, with the title and subtitle at absolute positions on a dark
    /// background.
    /// </summary>
    private Panel BuildHeader()
    {
        Panel panel = new()
        {
            Dock = DockStyle.Top,
            Height = 94,
            Padding = new Padding(24, 14, 24, 12),
            BackColor = Color.FromArgb(15, 46, 76)
        };

        Label title = new()
        {
            Text = "Sydelin",
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 16F),
            AutoSize = true,
            Location = new Point(24, 16)
        };
        panel.Controls.Add(title);

        Label subtitle = new()
        {
            Text = "Prosta instalacja. Program gotowy do dopasowania do Twojego sposobu pracy.",
            ForeColor = Color.FromArgb(213, 226, 241),
            Font = new Font("Segoe UI", 9.5F),
            AutoSize = true,
            Location = new Point(26, 52)
        };
        panel.Controls.Add(subtitle);
        return panel;
    }

    /// <summary>
    /// Welcome page: a fixed description, the detected dependency state and a disabled button used
    /// only as a status marker.
    /// </summary>
    private Panel BuildWelcomePage()
    {
        Panel page = CreatePage();
        AddHeading(page, "Witaj w instalatorze", "Instalator zainstaluje program albo zaktualizuje istniejącą instalację bez kasowania bazy danych.");

        Label description = CreateText("Co zrobi instalator:\r\n• skopiuje pliki programu do wybranej ścieżki,\r\n• po pierwszym uruchomieniu udostępni 30 dni bezpłatnego okresu próbnego,\r\n• utworzy wybrane skróty na pulpicie i w menu Start,\r\n• zapisze podstawowe dane organizacji i preferencje programu,\r\n• przygotuje składnik WebView2, jeśli zaznaczysz tę opcję i nie ma go na komputerze,\r\n• przy aktualizacji zachowa dane programu zapisane w profilu użytkownika.");
        description.Location = new Point(4, 82);
        description.Size = new Size(720, 150);
        page.Controls.Add(description);

        // The WebView2 check runs once, while the form is being built. The text shows the
        // machine's state at that moment and is not refreshed later.
        Label dependency = CreateText(BuildDependencyText());
        dependency.Location = new Point(4, 246);
        dependency.Size = new Size(720, 62);
        page.Controls.Add(dependency);

        Button dotNetRuntimeButton = new()
        {
            Text = "Runtime .NET jest wbudowany",
            Location = new Point(4, 320),
            Size = new Size(238, 34),
            Enabled = false
        };
        page.Controls.Add(dotNetRuntimeButton);
        return page;
    }

    /// <summary>
    /// Terms page: a read-only scrolling box holding the legal notice, plus the acceptance
    /// checkbox.
    /// </summary>
    private Panel BuildTermsPage()
    {
        Panel page = CreatePage();
        AddHeading(page, "Regulamin i ochrona danych", "Przeczytaj warunki oraz informację o danych. Akceptacja jest wymagana do instalacji.");

        TextBox termsBox = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(4, 76),
            Size = new Size(720, 284),
            Text = InstallerLegalNotice.Text
        };
        page.Controls.Add(termsBox);

        _termsCheckBox.Text = "Potwierdzam zapoznanie się z Regulaminem Sydelin i akceptuję jego warunki.";
        _termsCheckBox.Location = new Point(4, 374);
        _termsCheckBox.Size = new Size(620, 28);
        // UpdateButtons does not read this checkbox, so Next stays enabled. The acceptance is
        // enforced with a message box in NextButtonClick instead.
        _termsCheckBox.CheckedChanged += (_, _) => UpdateButtons();
        page.Controls.Add(_termsCheckBox);
        return page;
    }

    private Panel BuildPathPage()
    {
        Panel page = CreatePage();
        AddHeading(page, "Miejsce instalacji", "Wybierz folder programu. Przy aktualizacji wskaż ten sam folder — baza danych zostanie zachowana.");

        Label pathLabel = CreateLabel("Ścieżka zapisu programu");
        pathLabel.Location = new Point(4, 78);
        page.Controls.Add(pathLabel);

        // Seeded from the options but not checked here. ReadOptionsFromForm stores a trimmed copy
        // just before the install.
        _installPathTextBox.Text = _options.InstallDirectory;
        _installPathTextBox.Location = new Point(4, 104);
        _installPathTextBox.Size = new Size(600, 25);
        page.Controls.Add(_installPathTextBox);

        Button browseButton = new() { Text = "Wybierz...", Location = new Point(616, 102), Size = new Size(108, 29) };
        browseButton.Click += BrowseButtonClick;
        page.Controls.Add(browseButton);

        _desktopShortcutCheckBox.Text = "Utwórz skrót na pulpicie";
        _desktopShortcutCheckBox.Checked = _options.CreateDesktopShortcut;
        _desktopShortcutCheckBox.Location = new Point(4, 154);
        _desktopShortcutCheckBox.Size = new Size(320, 26);
        page.Controls.Add(_desktopShortcutCheckBox);

        _startMenuShortcutCheckBox.Text = "Utwórz skrót w menu Start";
        _startMenuShortcutCheckBox.Checked = _options.CreateStartMenuShortcut;
        _startMenuShortcutCheckBox.Location = new Point(4, 184);
        _startMenuShortcutCheckBox.Size = new Size(320, 26);
        page.Controls.Add(_startMenuShortcutCheckBox);

        _runAfterInstallCheckBox.Text = "Uruchom program po zakończeniu instalacji";
        _runAfterInstallCheckBox.Checked = _options.RunAfterInstall;
        _runAfterInstallCheckBox.Location = new Point(4, 214);
        _runAfterInstallCheckBox.Size = new Size(360, 26);
        page.Controls.Add(_runAfterInstallCheckBox);

        _webView2CheckBox.Text = "Zainstaluj Microsoft WebView2, jeśli brakuje (wymaga Internetu)";
        _webView2CheckBox.Checked = _options.InstallWebView2;
        _webView2CheckBox.Location = new Point(4, 252);
        _webView2CheckBox.Size = new Size(600, 26);
        page.Controls.Add(_webView2CheckBox);

        Label webViewInfo = CreateText("WebView2 jest wymagany do wyświetlania okien programu. Gdy jest już zainstalowany, instalator pominie pobieranie. Gdy go brakuje, zaznaczona opcja pobierze i zainstaluje go automatycznie.");
        webViewInfo.Location = new Point(4, 280);
        webViewInfo.Size = new Size(720, 46);
        page.Controls.Add(webViewInfo);

        Label updateInfo = CreateText("Folder programu można aktualizować. Dane użytkownika pozostają w osobnym profilu Windows i nie są usuwane podczas aktualizacji.");
        updateInfo.Location = new Point(4, 334);
        updateInfo.Size = new Size(720, 46);
        page.Controls.Add(updateInfo);
        return page;
    }

    /// <summary>
    /// Config page in two columns: the organisation fields at x=4, stacked by AddTextField, and the
    /// backup settings at x=384.
    /// </summary>
    private Panel BuildConfigPage()
    {
        Panel page = CreatePage();
        AddHeading(page, "Konfiguracja początkowa", "Te wartości zostaną użyte przy pierwszym uruchomieniu. Później zmienisz je w programie.");

        // AddTextField adds 66 to y for each field. The five captions therefore sit at y=78, 144,
        // 210, 276 and 342, with each text box 26 pixels below its caption.
        int y = 78;
        AddTextField(page, "Nazwa firmy lub organizacji", _companyNameTextBox, _options.CompanyName, 4, ref y);
        AddTextField(page, "Adres", _addressTextBox, _options.Address, 4, ref y);
        AddTextField(page, "Telefon", _phoneTextBox, _options.Phone, 4, ref y);
        AddTextField(page, "NIP", _nipTextBox, _options.Nip, 4, ref y);
        AddTextField(page, "REGON", _regonTextBox, _options.Regon, 4, ref y);

        Label labelLabel = CreateLabel("Etykieta nośnika kopii zapasowych");
        labelLabel.Location = new Point(384, 78);
        page.Controls.Add(labelLabel);
        _backupLabelTextBox.Text = _options.BackupDriveLabel;
        _backupLabelTextBox.Location = new Point(384, 104);
        _backupLabelTextBox.Size = new Size(300, 25);
        page.Controls.Add(_backupLabelTextBox);

        Label scheduleLabel = CreateLabel("Harmonogram kopii");
        scheduleLabel.Location = new Point(384, 144);
        page.Controls.Add(scheduleLabel);
        // DropDownList allows no free text, so SelectedIndex is always one of the listed entries
        // once set.
        _backupScheduleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // The item order must match the index-to-value mapping in GetScheduleValue. Index 0 maps
        // to daily-close and 6 maps to off.
        _backupScheduleComboBox.Items.AddRange(
        [
            "Codziennie przy zamykaniu programu",
            "Raz dziennie przy starcie programu",
            "Co tydzień przy zamykaniu programu",
            "Co tydzień przy starcie programu",
            "Przy każdym zamknięciu programu",
            "Przy każdym starcie programu",
            "Wyłączone"
        ]);
        // Always starts at index 0, whatever _options.BackupSchedule held. Unless the user changes
        // it, daily-close is saved.
        _backupScheduleComboBox.SelectedIndex = 0;
        _backupScheduleComboBox.Location = new Point(384, 170);
        _backupScheduleComboBox.Size = new Size(300, 25);
        page.Controls.Add(_backupScheduleComboBox);

        Label warningLabel = CreateLabel("Ostrzeżenie po ilu dniach bez kopii");
        warningLabel.Location = new Point(384, 210);
        page.Controls.Add(warningLabel);
        // Minimum and Maximum are set before Value. A seeded BackupWarningDays outside 1..30 still
        // makes NumericUpDown throw ArgumentOutOfRangeException and stops the form from being
        // built.
        _warningDaysNumeric.Minimum = 1;
        _warningDaysNumeric.Maximum = 30;
        _warningDaysNumeric.Value = _options.BackupWarningDays;
        _warningDaysNumeric.Location = new Point(384, 236);
        _warningDaysNumeric.Size = new Size(92, 25);
        page.Controls.Add(_warningDaysNumeric);

        Label backupInfo = CreateText("Program rozpoznaje nośnik kopii zapasowych po jego etykiecie, nawet gdy Windows zmieni literę dysku. Wpisz etykietę używanego nośnika lub pozostaw wartość domyślną.");
        backupInfo.Location = new Point(384, 288);
        backupInfo.Size = new Size(316, 96);
        page.Controls.Add(backupInfo);
        return page;
    }

    /// <summary>
    /// Last page: the first-steps text, plus the progress bar and label that InstallNow updates
    /// during the install.
    /// </summary>
    private Panel BuildTutorialPage()
    {
        Panel page = CreatePage();
        AddHeading(page, "Samouczek i instalacja", "Po kliknięciu Instaluj program zostanie skopiowany do wybranego folderu.");

        Label tutorial = CreateText("Pierwsze kroki po instalacji:\r\n1. Uruchom program i zaloguj się / utwórz użytkownika.\r\n2. Otwórz ustawienia i uzupełnij dane organizacji oraz preferencje dokumentów.\r\n3. Dopasuj widoczne sekcje i formularze do sposobu pracy.\r\n4. Sprawdź harmonogram kopii zapasowych i wybierz etykietę używanego nośnika.\r\n5. Przed zmianą komputera utwórz kopię zapasową danych.\r\n6. Na drugim komputerze użyj funkcji przywracania kopii w programie.");
        tutorial.Location = new Point(4, 78);
        tutorial.Size = new Size(720, 144);
        page.Controls.Add(tutorial);

        _progressBar.Location = new Point(4, 252);
        _progressBar.Size = new Size(720, 24);
        page.Controls.Add(_progressBar);

        _progressLabel.Location = new Point(4, 286);
        _progressLabel.Size = new Size(720, 68);
        _progressLabel.Text = "Gotowe do instalacji.";
        page.Controls.Add(_progressLabel);
        return page;
    }

    private Panel CreatePage()
    {
        // Pages scroll when the window is too low for their fixed-position controls.
        return new Panel { BackColor = Color.White, AutoScroll = true };
    }

    /// <summary>
    /// Places a 14-point title at y=4 and a wrapping subtitle at y=38. Page content therefore
    /// starts at about y=76–78.
    /// </summary>
    private void AddHeading(Control page, string titleText, string subtitleText)
    {
        Label title = new()
        {
            Text = titleText,
            Font = new Font("Segoe UI Semibold", 14F),
            ForeColor = Color.FromArgb(15, 46, 76),
            Location = new Point(4, 4),
            Size = new Size(720, 30)
        };
        page.Controls.Add(title);

        Label subtitle = CreateText(subtitleText);
        subtitle.Location = new Point(4, 38);
        subtitle.Size = new Size(720, 36);
        page.Controls.Add(subtitle);
    }

    /// <summary>
    /// Bold caption with a fixed 300x22 size. Callers only set its Location.
    /// </summary>
    private static Label CreateLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Size = new Size(300, 22),
            Font = new Font("Segoe UI Semibold", 9F),
            ForeColor = Color.FromArgb(35, 57, 78)
        };
    }

    /// <summary>
    /// AutoSize is off and no size is given, so callers must set Size. The text then wraps within
    /// that box.
    /// </summary>
    private static Label CreateText(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Font = new Font("Segoe UI", 9.5F),
            ForeColor = Color.FromArgb(50, 63, 77)
        };
    }

    /// <summary>
    /// Places the caption at (x, y) and the box 26 pixels lower, then moves y on by 66 through ref.
    /// For example, y=78 gives a caption at 78, a box at 104 and a next y of 144.
    /// </summary>
    private static void AddTextField(Control page, string labelText, TextBox textBox, string value, int x, ref int y)
    {
        Label label = CreateLabel(labelText);
        label.Location = new Point(x, y);
        page.Controls.Add(label);
        textBox.Text = value;
        textBox.Location = new Point(x, y + 26);
        textBox.Size = new Size(300, 25);
        page.Controls.Add(textBox);
        y += 66;
    }

    /// <summary>
    /// The dialog opens at the current path text. Cancelling it leaves the text unchanged.
    /// </summary>
    private void BrowseButtonClick(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Wybierz folder instalacji programu",
            SelectedPath = _installPathTextBox.Text
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _installPathTextBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// One button serves three roles, chosen in order: close after a finished install, advance a
    /// page, or install on the last page.
    /// </summary>
    private void NextButtonClick(object? sender, EventArgs e)
    {
        if (_installed)
        {
            Close();
            return;
        }
        // Stops on the terms page until the checkbox is ticked, so no later page is reachable
        // without acceptance.
        if (_pageIndex == 1 && !_termsCheckBox.Checked)
        {
            MessageBox.Show(this, "Aby kontynuować, zaakceptuj regulamin.", "Regulamin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With five pages, indices 0 to 3 advance and index 4 falls through to the install.
        if (_pageIndex < _pages.Length - 1)
        {
            ShowPage(_pageIndex + 1);
            return;
        }
        InstallNow();
    }

    /// <summary>
    /// Runs the whole install on the UI thread. InstallerEngine.Install blocks until it ends or
    /// throws.
    /// </summary>
    private void InstallNow()
    {
        try
        {
            // Options are read first so the engine sees the current control values. If reading
            // throws, the catch below restores the buttons.
            ReadOptionsFromForm();
            // With Cancel disabled, the FormClosing handler also refuses to close the window
            // during the install.
            _nextButton.Enabled = false;
            _cancelButton.Enabled = false;
            _backButton.Enabled = false;
            _progressBar.Value = 0;
            // The clamp keeps ProgressBar.Value inside its default 0..100 range, which would
            // otherwise throw; for example, 120 becomes 100 and -5 becomes 0. DoEvents lets the
            // label and bar repaint while the install blocks the thread.
            InstallerEngine.Install(_options, (message, percent) =>
            {
                _progressLabel.Text = message;
                _progressBar.Value = Math.Max(0, Math.Min(100, percent));
                Application.DoEvents();
            });
            // Reached only if Install returned normally. Any exception skips this line and leaves
            // _installed false.
            _installed = true;
            _progressBar.Value = 100;
            _progressLabel.Text = "Instalacja zakończona. Przyszłe wersje można instalować w tym samym folderze jako aktualizację.";
            _nextButton.Text = "Zakończ";
            _nextButton.Enabled = true;
            // The launch happens only after _installed is set, so a failed start is reported as
            // such and the wizard stays finished; a missing executable just skips the start.
            if (_options.RunAfterInstall)
            {
                // The program is expected under the fixed name Sydelin.exe in the chosen install
                // folder.
                string executablePath = Path.Combine(_options.InstallDirectory, "Sydelin.exe");
                if (File.Exists(executablePath))
                {
                    Process.Start(new ProcessStartInfo(executablePath) { WorkingDirectory = _options.InstallDirectory, UseShellExecute = true });
                }
            }
        }
        catch (Exception ex)
        {
            // On a failed install _installed stays false and all buttons are re-enabled, so the
            // user can change options and press Instaluj again. A failed start of the installed
            // program leaves the finished wizard as it is.
            _cancelButton.Enabled = !_installed;
            // Next is re-enabled in both cases. Before the install it retries, and after it closes
            // the window.
            _nextButton.Enabled = true;
            _backButton.Enabled = !_installed;
            // The caption uses _installed to tell a failed installation from a failed launch of
            // the installed program.
            MessageBox.Show(this, ex.Message, _installed ? "Nie udało się uruchomić programu" : "Nie udało się zainstalować", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Copies every control into the shared options. Text fields are trimmed, and empty values are
    /// stored as they are.
    /// </summary>
    private void ReadOptionsFromForm()
    {
        _options.InstallDirectory = _installPathTextBox.Text.Trim();
        _options.CreateDesktopShortcut = _desktopShortcutCheckBox.Checked;
        _options.CreateStartMenuShortcut = _startMenuShortcutCheckBox.Checked;
        _options.RunAfterInstall = _runAfterInstallCheckBox.Checked;
        _options.InstallWebView2 = _webView2CheckBox.Checked;
        _options.AcceptTerms = _termsCheckBox.Checked;
        // The acceptance time is written only when none is stored yet, so a retry or an update
        // keeps the first one. "O" gives an ISO 8601 round-trip UTC text.
        if (_options.AcceptTerms && string.IsNullOrWhiteSpace(_options.AcceptedTermsAtUtc))
        {
            _options.AcceptedTermsAtUtc = DateTimeOffset.UtcNow.ToString("O");
        }
        _options.BackupDriveLabel = _backupLabelTextBox.Text.Trim();
        _options.BackupSchedule = GetScheduleValue();
        // The control is limited to 1..30. The cast to int drops any fractional part.
        _options.BackupWarningDays = (int)_warningDaysNumeric.Value;
        _options.CompanyName = _companyNameTextBox.Text.Trim();
        _options.Address = _addressTextBox.Text.Trim();
        _options.Phone = _phoneTextBox.Text.Trim();
        _options.Nip = _nipTextBox.Text.Trim();
        _options.Regon = _regonTextBox.Text.Trim();
    }

    /// <summary>
    /// Maps the combo position to the stored keyword. Index 0, or any unmatched index such as -1,
    /// gives daily-close.
    /// </summary>
    private string GetScheduleValue()
    {
        return _backupScheduleComboBox.SelectedIndex switch
        {
            1 => "daily-start",
            2 => "weekly-close",
            3 => "weekly-start",
            4 => "each-close",
            5 => "each-start",
            6 => "off",
            _ => "daily-close"
        };
    }

    /// <summary>
    /// Out-of-range indices are ignored without any change, which is how Back on the first page
    /// becomes a no-op.
    /// </summary>
    private void ShowPage(int index)
    {
        if (index < 0 || index >= _pages.Length)
        {
            return;
        }
        _pageIndex = index;
        // Hides every page except the chosen one, since all of them are docked in the same host.
        for (int i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visible = i == index;
        }
        UpdateButtons();
    }

    /// <summary>
    /// Sets only Back's state, Cancel's visibility and the Next text. NextButtonClick and
    /// InstallNow manage whether Next is enabled.
    /// </summary>
    private void UpdateButtons()
    {
        _backButton.Enabled = _pageIndex > 0 && !_installed;
        // Once installed, Cancel is hidden and Next, labelled Zakończ, is the only way out.
        _cancelButton.Visible = !_installed;
        if (_installed)
        {
            _nextButton.Text = "Zakończ";
            return;
        }
        // The last page labels Next Instaluj to show that the next click starts the install.
        if (_pageIndex == _pages.Length - 1)
        {
            _nextButton.Text = "Instaluj";
            return;
        }
        _nextButton.Text = "Dalej";
    }

    /// <summary>
    /// Static and called once from the welcome page. It shows whether the WebView2 runtime was
    /// detected and notes that the .NET runtime ships inside the package.
    /// </summary>
    private static string BuildDependencyText()
    {
        string webViewState = InstallerEngine.IsWebView2RuntimeInstalled() ? "wykryto" : "nie wykryto";
        return "Wymagania programu:\r\n• .NET Desktop Runtime 10: wbudowany w tę paczkę\r\n• Microsoft Edge WebView2 Runtime: " + webViewState + " (opcję automatycznej instalacji znajdziesz na następnym ekranie)";
    }
}

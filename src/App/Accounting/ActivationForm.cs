/*
 * Shows a modal picker of companies that are in the cached import list but not yet in the sync
 * store, along with a month and year start period and a saved-period option. The constructor
 * builds the controls. Once the form is shown, company names are loaded on a worker thread and
 * handed back with BeginInvoke, which fills the list, checks the first entry and seeds the period
 * from it. Three fields carry state between handlers: firstCompany, userPickedPeriod and
 * suppressPeriodEvents, the last of which stops programmatic combo changes from counting as user
 * picks. Confirm copies the checked names and a first-of-month date into the public properties and
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting;

/// <summary>Dialog that lists companies not yet added and lets the user pick them together with a start period.</summary>
public sealed class ActivationForm : Form
{
    private readonly CheckedListBox companyList;
    private readonly ComboBox monthCombo, yearCombo;
    private readonly CheckBox savedPeriodCheck;
    private readonly Label periodHintLabel, statusLabel;
    private readonly Button okButton;

    private string? firstCompany;           // first company offered in the list
    private bool userPickedPeriod;          // user manually picked a month/yr
    private bool suppressPeriodEvents;      // suppress event handlers during programmatic updates

    /// <summary>True when the saved period option was checked on confirmation.</summary>
    public bool IsUsingSavedPeriod { get; private set; }

    /// <summary>The company names selected by the user.</summary>
    public List<string> SelectedCompanies { get; } = [];

    /// <summary>The start date selected by the user.</summary>
    public DateTime SelectedDate { get; private set; } = DateTime.Today;

    /// <summary>Initializes a new instance of class <see cref="ActivationForm"/>.</summary>
    public ActivationForm()
    {
        FormStyler.ConfigureContainer(this);
        Text = StringTable.ade();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = FormStyler.GridBackground;
        ClientSize = new Size(520, 430);
        FormStyler.ClampFormToScreen(this);

        Controls.Add(new Label
        {
            Text = StringTable.adF(), Location = new Point(20, 16), Width = 480, Height = 22,
            ForeColor = FormStyler.MutedTextColor, Font = FormStyler.BodyFont
        });

        companyList = new CheckedListBox
        {
            Location = new Point(20, 46), Size = new Size(480, 220), Font = FormStyler.BodyFont,
            BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, CheckOnClick = true
        };
        companyList.ItemCheck += companyList_ItemCheck;
        Controls.Add(companyList);

        Controls.Add(new Label
        {
            Text = StringTable.adf(), Location = new Point(20, 288), Width = 90,
            ForeColor = FormStyler.SubtextColor, Font = FormStyler.CaptionFont
        });

        monthCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(116, 284), Width = 80,
            Font = FormStyler.BodyFont
        };
        // Month names come from formatting the first of each month with the format from
        // StringTable. Index 0 is therefore the first month, and SelectedIndex + 1 is the month
        // number that Confirm and SelectPeriodFor rely on.
        for (var m = 1; m <= 12; m++)
            monthCombo.Items.Add(new DateTime(2000, m, 1).ToString(StringTable.adG()));

        yearCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(204, 284), Width = 96,
            Font = FormStyler.BodyFont
        };
        var defaultYear = DateTime.Today.Year;
        // If the current year is Y, the items run from Y-15 through Y+1, 17 in all. A year must be
        // one of these items to be selected.
        for (var y = defaultYear - 15; y <= defaultYear + 1; y++)
            yearCombo.Items.Add(y);

        // Seeds the period before the change handlers are attached, so this initial selection can
        // never set userPickedPeriod.
        SelectPeriodFor(null);
        monthCombo.SelectedIndexChanged += yearMonth_Changed;
        yearCombo.SelectedIndexChanged += yearMonth_Changed;

        Controls.Add(monthCombo);
        Controls.Add(yearCombo);

        savedPeriodCheck = new CheckBox
        {
            Text     = StringTable.adg(),
            Location = new Point(316, 285), Width = 184, ForeColor = FormStyler.MutedTextColor, Font = FormStyler.BodyFont
        };

        savedPeriodCheck.CheckedChanged += cb_packToggled;
        Controls.Add(savedPeriodCheck);

        periodHintLabel = new Label
        {
            Text  = StringTable.adH(),
            Location = new Point(20, 318), Width = 480, Height = 32, ForeColor = FormStyler.DisabledTextColor,
            Font  = FormStyler.CaptionFont
        };
        Controls.Add(periodHintLabel);
        statusLabel = new Label
        {
            Location = new Point(20, 352), Width = 480, Height = 20, ForeColor = FormStyler.DisabledTextColor,
            Font     = FormStyler.CaptionFont, Text = StringTable.adh()
        };
        Controls.Add(statusLabel);

        // Starts disabled. LoadCompanies enables it when at least one company is available, and
        // companyList_ItemCheck keeps it in step with the checked count.
        okButton = FormStyler.CreatePrimaryButton(
            StringTable.adI(),
            (_, _) => Confirm());
        okButton.Location = new Point(20, 380);
        okButton.Width    = 150;
        okButton.Enabled  = false;
        Controls.Add(okButton);

        var cancel = FormStyler.CreateOutlineButton(
            StringTable.aBU(),
            delegate
            {
                Close();
            }
        );
        cancel.Location = new Point(182, 380);
        cancel.Width    = 100;
        Controls.Add(cancel);

        // Loading waits for Shown so the window handle exists before LoadCompanies calls
        // BeginInvoke on the form.
        Shown += delegate
        {
            BeginLoadCompanies();
        };
    }

    private void BeginLoadCompanies()
    {
        // Runs the load on a thread-pool thread; LoadCompanies switches back to the UI thread
        // before touching any control.
        System.Threading.Tasks.Task.Run(LoadCompanies);
    }

    private void SelectPeriodFor(string? company)
    {
        // Without a company the default comes from GetPeriodStart with arguments 4 and 1; with a
        // company it uses that company's financial-year start.
        var date = company is null ? FiscalYearService.GetPeriodStart(DateTime.Today, 4, 1) : FiscalYearService.GetFinancialYearStart(DateTime.Today, company);

        // The flag brackets both assignments so yearMonth_Changed ignores them and
        // userPickedPeriod stays false.
        suppressPeriodEvents = true;
        monthCombo.SelectedIndex = date.Month - 1;
        yearCombo.SelectedItem   = date.Year;
        suppressPeriodEvents     = false;
    }

    private void ApplySavedPeriodMode()
    {
        // When checked, the combos are disabled and show the first company's books-from date. When
        // unchecked, they are re-enabled and, unless the user already chose a period, reset to the
        // first company's financial-year start.
        var pack = savedPeriodCheck.Checked;
        monthCombo.Enabled     = yearCombo.Enabled = !pack;

        if (!pack)
        {
            if (!userPickedPeriod)
                SelectPeriodFor(firstCompany);

            periodHintLabel.Text = StringTable.adH();

            return;
        }

        // No first company (list not loaded yet or empty) or no books-from date leaves the combos
        // as they are and shows the alternative hint text.
        var dt = firstCompany is null ? null : FiscalYearService.GetBooksFrom(firstCompany);

        if (dt is not null)
        {
            suppressPeriodEvents     = true;
            monthCombo.SelectedIndex = dt.Value.Month - 1;

            // The month is always set, but the year only when it lies within the yearCombo range,
            // so an older books-from year leaves the previously selected year in place.
            if (yearCombo.Items.Contains(dt.Value.Year))
                yearCombo.SelectedItem = dt.Value.Year;
            suppressPeriodEvents   = false;
        }

        periodHintLabel.Text = dt is not null ? StringTable.adJ() + dt.Value.ToString(StringTable.GetString920(), System.Globalization.CultureInfo.InvariantCulture) + StringTable.adj() : StringTable.adi();
    }

    private void Confirm()
    {
        // With nothing selected in either combo the dialog simply stays open.
        if (monthCombo.SelectedIndex < 0 || yearCombo.SelectedItem is null)
            return;

        IsUsingSavedPeriod = savedPeriodCheck.Checked;
        SelectedCompanies.Clear();

        foreach (var item in companyList.CheckedItems)
        {
            // Skips non-string or blank entries; the count check below keeps the dialog open if
            // nothing remains.
            if (item is not string text || string.IsNullOrWhiteSpace(text))
                continue;

            SelectedCompanies.Add(text);
        }

        if (SelectedCompanies.Count == 0)
            return;

        // The date is always the first of the chosen month. For example, month index 3 with year
        // item Y gives the first day of the fourth month of Y.
        SelectedDate = new DateTime((int)yearCombo.SelectedItem, monthCombo.SelectedIndex + 1, 1);

        // Setting DialogResult lets a ShowDialog caller read OK. Cancel only closes, so the public
        // properties keep their earlier values.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void companyList_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // The event fires before the state is applied, so project the post-change count.
        var checkedCount = companyList.CheckedItems.Count + (e.NewValue == CheckState.Checked ? 1 : -1);
        // For example, with two items checked and a third being checked the count is 3, so the
        // button shows the multi-company text with 3. Unchecking the only checked item gives 0 and
        // disables the button.
        okButton.Enabled = checkedCount > 0;
        okButton.Text    = checkedCount <= 1 ? StringTable.adI() : StringTable.adK() + checkedCount + StringTable.adk();
    }

    private void yearMonth_Changed(object? sender, EventArgs e)
    {
        // Only user changes made while the flag is clear count. Once set, the flag is never
        // cleared, so a later load or unchecking the saved-period box no longer overwrites the
        // user's period.
        if (!suppressPeriodEvents)
            userPickedPeriod = true;
    }

    private void cb_packToggled(object? sender, EventArgs e)
    {
        ApplySavedPeriodMode();
    }

    private void LoadCompanies()
    {
        // Runs on the worker thread. It only reads the cache here and defers every control access
        // to the BeginInvoke callback.
        List<string>? all = null;
        string? error = null;
        try
        {
            all = CompanyImporter.LoadCachedItems()
                .Select(company => company.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
        }
        catch (Exception exception)
        {
            // A failure is logged and its message is carried to the UI thread through error
            // instead of escaping the task.
            ServiceGateway.LogError(StringTable.adL(), exception);
            error = exception.Message;
        }

        BeginInvoke(new Action(() =>
        {
            // The form may have been closed while loading; in that case the callback does nothing.
            if (IsDisposed)
                return;

            if (error is not null)
            {
                statusLabel.Text      = StringTable.aRC() + error;
                statusLabel.ForeColor = FormStyler.DangerColor;

                return;
            }

            // Names already in the sync store are excluded regardless of case; duplicates within
            // the cache itself are kept.
            var existing = SyncStateStore.GetSyncItems().Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // all is non-null here because error is null only when the try block completed.
            var available = all!.Where(name => !existing.Contains(name)).ToList();

            companyList.Items.Clear();
            foreach (var name in available)
                companyList.Items.Add(name);

            if (available.Count == 0)
            {
                // Uses separate messages for an empty cache and for a cache whose companies have
                // all been added.
                statusLabel.Text = all.Count == 0 ? StringTable.aRD() : StringTable.aRc();

                return;
            }

            // Pre-checks the first company; ItemCheck also fires for this programmatic check.
            companyList.SetItemChecked(0, true);
            firstCompany = available[0];

            // The period follows the first company: its books-from date in saved-period mode,
            // otherwise its financial-year start unless the user has already picked a period.
            if (savedPeriodCheck.Checked)
                ApplySavedPeriodMode();
            else if (!userPickedPeriod)
                SelectPeriodFor(available[0]);

            okButton.Enabled = true;
            statusLabel.Text      = available.Count == 1 ? StringTable.aRE() : available.Count + StringTable.aRd();
            statusLabel.ForeColor = FormStyler.DisabledTextColor;
        }));
    }
}

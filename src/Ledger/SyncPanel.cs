using System;
using System.Windows.Forms;
using App.Accounting;

namespace Ledger;

/// <summary>"Sync": the companies kept in the cloud copy, the automatic sync switch and its last status.</summary>
public class SyncPanel : UserControl
{
    private readonly DataGridView grid;
    private readonly Label status;
    private readonly CheckBox enabled;

    public SyncPanel()
    {
        FormStyler.ConfigureContainer(this);
        Dock = DockStyle.Fill;
        BackColor = FormStyler.GridBackground;
        var header = FormStyler.CreateHeaderPanel("Sync", "Companies kept in the cloud copy", null);
        var toolbar = FormStyler.CreateToolbarPanel();
        enabled = new CheckBox { Text = "Sync automatically", AutoSize = true, Checked = AutoSyncScheduler.Enabled, Font = FormStyler.BodyFont };
        enabled.CheckedChanged += (s, e) => AutoSyncScheduler.Enabled = enabled.Checked;
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Reset selected", (s, e) => ResetSelected()));
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Add companies", (s, e) => AddCompanies()));
        toolbar.Controls.Add(FormStyler.CreateOutlineButton("Refresh", (s, e) => Reload()));
        toolbar.Controls.Add(enabled);
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        FormStyler.StyleDataGrid(grid);
        grid.Columns.Add("Name", "Company");
        grid.Columns.Add("Count", "Records");
        grid.Columns.Add("Local", "Stored here");
        status = FormStyler.CreateFooterLabel();
        Controls.Add(grid);
        Controls.Add(status);
        Controls.Add(toolbar);
        Controls.Add(header);
        AutoSyncScheduler.StatusChanged += OnStatusChanged;
        Disposed += (s, e) => AutoSyncScheduler.StatusChanged -= OnStatusChanged;
        Reload();
    }

    private void OnStatusChanged()
    {
        if (IsHandleCreated) BeginInvoke(new Action(ShowStatus));
    }

    private void ShowStatus() =>
        status.Text = AutoSyncScheduler.LoadStatus + (AutoSyncScheduler.LastRun == DateTime.MinValue ? "" : " · last run " + AutoSyncScheduler.LastRun.ToString("dd MMM yyyy HH:mm"));

    public void Reload()
    {
        grid.Rows.Clear();
        foreach (var item in SyncStateStore.GetSyncItems())
            grid.Rows.Add(item.Name, item.Count, item.IsLocal ? "Yes" : "No");
        ShowStatus();
    }

    // The company picker offers the companies not kept yet; each one picked is kept from its start month.
    private void AddCompanies()
    {
        using var picker = new App.Accounting.ActivationForm();
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        foreach (string name in picker.SelectedCompanies)
            SyncStateStore.MarkCached(name, picker.SelectedDate, picker.IsUsingSavedPeriod);
        Reload();
    }

    private void ResetSelected()
    {
        foreach (DataGridViewRow row in grid.SelectedRows)
        {
            string name = row.Cells["Name"].Value?.ToString();
            if (!string.IsNullOrWhiteSpace(name) && MessageBox.Show(this, $"Remove the stored copy of {name}?", "Sync", MessageBoxButtons.YesNo) == DialogResult.Yes)
                FormStyler.ShowMessageDialog("Sync", SyncStateStore.ResetPage(name), true, false);
        }
        Reload();
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using App.Accounting;
using App.Strings;

namespace Ledger;

public class ExportDialog : Form
{
    private readonly string exportSource;

    private readonly string exportFilter;

    private readonly string exportTarget;

    private readonly Label statusLabel;

    private readonly Button verifyButton;

    private readonly Button saveButton;

    private readonly Button closeButton;

    private readonly CheckBox optionCheckBox;

    private bool isBusy;

    public static void Show(Control owner, string title, string message, bool isWarning, string source, string filter, string target)
    {
        using ExportDialog dialog = new ExportDialog(title, message, isWarning, source, filter, target);
        dialog.ShowDialog(owner as Form ?? owner?.FindForm());
    }

    private ExportDialog(string title, string message, bool isWarning, string source, string filter, string target)
    {
        exportSource = source;
        exportFilter = filter;
        exportTarget = target;
        FormStyler.ConfigureContainer(this);
        base.Text = title;
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        base.StartPosition = FormStartPosition.CenterParent;
        base.MinimizeBox = false;
        base.MaximizeBox = false;
        base.ShowInTaskbar = false;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        Color color = (isWarning ? FormStyler.WarningColor : FormStyler.DangerColor);
        base.Paint += delegate(object s, PaintEventArgs e)
        {
            using SolidBrush solidBrush = new SolidBrush(color);
            e.Graphics.FillRectangle(solidBrush, 0, 0, base.Width, 3);
        };
        Control control = new Label
        {
            Text = title,
            Font = FormStyler.SubheadingFont,
            ForeColor = FormStyler.TextColor,
            Bounds = new Rectangle(24, 18, 496, 26)
        };
        int messageHeight = Math.Min(200, Math.Max(44, TextRenderer.MeasureText(message, FormStyler.BodyFont, new Size(476, 9999), TextFormatFlags.WordBreak).Height + 12));
        TextBox textBox = new TextBox
        {
            Text = message.Replace(StringTable.LineBreakVariant(), StringTable.CachedString489()).Replace(StringTable.CachedString489(), Environment.NewLine),
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = FormStyler.GridBackground,
            ForeColor = FormStyler.SubtextColor,
            Font = FormStyler.BodyFont,
            ScrollBars = (messageHeight >= 200 ? ScrollBars.Vertical : ScrollBars.None),
            Bounds = new Rectangle(24, 52, 496, messageHeight),
            TabStop = false
        };
        int top = 52 + messageHeight + 16;
        Panel panel = new Panel();
        panel.Bounds = new Rectangle(24, top, 496, 196);
        panel.BackColor = FormStyler.WhiteColor;
        panel.Paint += delegate(object s, PaintEventArgs e)
        {
            using Pen pen = new Pen(FormStyler.BorderColor);
            e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        };
        panel.Controls.Add(new Label
        {
            Text = StringTable.ExportPanelTitle(),
            Font = FormStyler.ButtonFont,
            ForeColor = FormStyler.TextColor,
            Bounds = new Rectangle(14, 12, 468, 22)
        });
        panel.Controls.Add(new Label
        {
            Text = StringTable.ExportPanelDescription(),
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(14, 38, 468, 76)
        });
        optionCheckBox = new CheckBox
        {
            Text = StringTable.ExportOptionText(),
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.SubtextColor,
            Bounds = new Rectangle(14, 118, 468, 24),
            Checked = ExportService.LoadOption()
        };
        panel.Controls.Add(optionCheckBox);
        statusLabel = new Label
        {
            Text = StringTable.DecodedString35(),
            Font = FormStyler.CaptionFont,
            ForeColor = FormStyler.DisabledTextColor,
            Bounds = new Rectangle(14, 146, 468, 44)
        };
        panel.Controls.Add(statusLabel);
        top += panel.Height + 16;
        Button button = (verifyButton = CreateButton(StringTable.VerifyButtonText(), FormStyler.ButtonColor, Color.White, new Rectangle(24, top, 200, 36)));
        verifyButton.FlatAppearance.BorderSize = 0;
        verifyButton.MouseEnter += delegate
        {
            if (verifyButton.Enabled)
            {
                verifyButton.BackColor = FormStyler.ButtonHoverColor;
            }
        };
        verifyButton.MouseLeave += delegate
        {
            verifyButton.BackColor = FormStyler.ButtonColor;
        };
        verifyButton.Click += delegate
        {
            StartExport(verify: true);
        };
        Button button2 = (saveButton = CreateButton(StringTable.SaveButtonText(), FormStyler.SandColor, FormStyler.SubtextColor, new Rectangle(236, top, 140, 36)));
        saveButton.Click += delegate
        {
            StartExport(verify: false);
        };
        Button button3 = (closeButton = CreateButton(StringTable.CloseButtonText(), FormStyler.SandColor, FormStyler.SubtextColor, new Rectangle(430, top, 90, 36)));
        closeButton.Click += delegate
        {
            Close();
        };
        base.ClientSize = new Size(544, top + 36 + 20);
        FormStyler.ClampFormToScreen(this);
        base.AcceptButton = closeButton;
        base.CancelButton = closeButton;
        base.Controls.AddRange(new Control[6] { control, textBox, panel, button, button2, button3 });
        base.FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (isBusy)
            {
                e.Cancel = true;
            }
        };
        base.Shown += delegate
        {
            closeButton.Focus();
        };
    }

    private static Button CreateButton(string text, Color backColor, Color foreColor, Rectangle bounds)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = FormStyler.ButtonFont,
            Cursor = Cursors.Hand,
            Bounds = bounds,
            FlatAppearance = 
            {
                BorderColor = FormStyler.BorderColor,
                BorderSize = 1
            }
        };
    }

    private void StartExport(bool verify)
    {
        ExportService.SaveOption(optionCheckBox.Checked);
        SetBusy(busy: true, verify ? StringTable.VerifyingStatus() : StringTable.ExportingStatus());
        ThreadPool.QueueUserWorkItem(delegate
        {
            string text = null;
            ExportService.ExportResult result = null;
            (bool, string) verification = (false, null);
            try
            {
                result = ExportService.Export(this.exportSource, this.exportFilter, this.exportTarget);
                if (verify)
                {
                    verification = ExportService.Verify(result);
                }
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.ExportFailedLogMessage(), ex);
                text = StringTable.ExportFailedPrefix() + ex.Message;
            }
            BeginInvoke(new Action(delegate
            {
                SetBusy(busy: false, StringTable.DecodedString35());
                if (text != null)
                {
                    ShowResult(text, success: false);
                    return;
                }
                if (verify)
                {
                    ShowResult(verification.Item2, verification.Item1);
                    return;
                }
                using (SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Title = StringTable.SaveDialogTitle(),
                    FileName = StringTable.ExportFileNamePrefix() + DateTime.Now.ToString(StringTable.ExportFileDateFormat()) + StringTable.ExportFileExtension(),
                    Filter = StringTable.ExportFileFilter()
                })
                {
                    if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    try
                    {
                        File.WriteAllBytes(saveFileDialog.FileName, result.Content);
                        ShowResult(StringTable.ExportSavedMessage(), success: true);
                    }
                    catch (Exception ex2)
                    {
                        ShowResult(StringTable.SaveFailedPrefix() + ex2.Message, success: false);
                    }
                }
            }));
        });
    }

    private void SetBusy(bool busy, string status)
    {
        isBusy = busy;
        bool flag = !busy;
        closeButton.Enabled = flag;
        optionCheckBox.Enabled = flag;
        saveButton.Enabled = flag;
        verifyButton.Enabled = flag;
        Cursor = (busy ? Cursors.WaitCursor : Cursors.Default);
        if (busy)
        {
            statusLabel.ForeColor = FormStyler.DisabledTextColor;
            statusLabel.Text = status;
        }
    }

    private void ShowResult(string message, bool success)
    {
        statusLabel.ForeColor = (success ? FormStyler.AccentColor : FormStyler.DangerColor);
        statusLabel.Text = message;
        if (success)
        {
            verifyButton.Enabled = (saveButton.Enabled = false);
        }
        closeButton.Focus();
    }
}

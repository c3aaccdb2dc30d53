/*
 * Runs a caller's job on a background thread under a modal progress window, asks the user to
 * confirm a list of items, and prompts for voucher names that the voucher lookup reports as
 * unused. ProgressDialog keeps all per-run data in one state object whose handlers wire the
 * window, a BackgroundWorker and a Progress reporter together. The worker starts only once the
 * window is shown, and the window closes itself when the worker completes. ConfirmListDialog and
 * VoucherDialog lay out their controls top to bottom from a running coordinate and report the
 * user's choice once the modal dialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger {
  /// <summary>
  /// Static entry points that block the caller until the work finishes or is cancelled, then return
  /// its outcome.
  /// </summary>
  public static class ProgressDialog {
    public static ProgressDialog.ProgressOutcome ShowProgress(Control owner, string title, int maxValue, Func<IProgress<ProgressDialog.ProgressReport>, CancellationToken, object> work) => RunDialog(owner, title, maxValue, work);
    /// <summary>
    /// A maximum of 0 switches the bar to marquee style and the count label to its indeterminate
    /// text.
    /// </summary>
    public static ProgressDialog.ProgressOutcome ShowIndeterminateProgress(Control owner, string title, Func<IProgress<ProgressDialog.ProgressReport>, CancellationToken, object> work) => RunDialog(owner, title, 0, work);
    /// <summary>
    /// Builds the window, wires every handler onto a fresh state object, then blocks in ShowDialog.
    /// The returned Outcome is filled by the worker before the window closes.
    /// </summary>
    static ProgressDialog.ProgressOutcome RunDialog(Control owner, string title, int maxValue, Func<IProgress<ProgressDialog.ProgressReport>, CancellationToken, object> work) {
      var state = new ProgressDialogState {
        Title = title, MaxValue = maxValue, Work = work, Outcome = new ProgressOutcome(), CancelSource = new CancellationTokenSource(), CloseWhenDone = false, finished = false
      };
      state.Window = new Form { Text = state.Title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(540, 196), BackColor = FormStyler.WhiteColor, Font = FormStyler.BodyFont };
      FormStyler.ConfigureContainer(state.Window);
      FormStyler.ClampFormToScreen(state.Window);
      state.Window.Paint += state.PaintTopStripe;
      var titleLabel = new Label {
        Text = state.Title, UseMnemonic = false, Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor, BackColor = Color.Transparent, Location = new Point(24, 18), Size = new Size(492, 26), AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Left
      };
      // The label shows the total up front, and ApplyReport later overwrites it with running
      // counts.
      state.CountLabel = new Label { Text = state.MaxValue > 0 ? StringTable.TotalCountPrefix() + state.MaxValue : StringTable.IndeterminateCountText(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.DisabledTextColor, BackColor = Color.Transparent, Location = new Point(24, 48), Size = new Size(492, 18), AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
      // Maximum falls back to 100 in marquee mode, so ApplyReport can still set a percentage value
      // without going out of range.
      state.Bar = new ProgressBar { Location = new Point(24, 74), Size = new Size(492, 10), Minimum = 0, Maximum = state.MaxValue > 0 ? state.MaxValue : 100, Value = 0, Style = state.MaxValue > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left };
      state.StatusLabel = new Label { Text = StringTable.PreparingText(), UseMnemonic = false, Font = FormStyler.BodyFont, ForeColor = FormStyler.TextColor, BackColor = Color.Transparent, Location = new Point(24, 94), Size = new Size(492, 20), AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
      state.DetailLabel = new Label { Text = StringTable.DecodedString35(), UseMnemonic = false, Font = FormStyler.CaptionFont, ForeColor = FormStyler.DisabledTextColor, BackColor = Color.Transparent, Location = new Point(24, 117), Size = new Size(492, 18), AutoSize = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
      state.CancelButton = new Button { Text = StringTable.CancelText(), Location = new Point(430, 150), Size = new Size(86, 30), FlatStyle = FlatStyle.Flat, Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, BackColor = FormStyler.WhiteColor, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Left };
      state.CancelButton.FlatAppearance.BorderColor = FormStyler.BorderColor; state.CancelButton.FlatAppearance.BorderSize = 1;
      state.CancelButton.Click += state.OnCancelPressed;
      state.Window.FormClosing += state.OnFormClosing;
      state.Window.Controls.AddRange(new Control[] { titleLabel, state.CountLabel, state.Bar, state.StatusLabel, state.DetailLabel, state.CancelButton });
      // Progress<T> posts each report to the synchronization context captured here on the UI
      // thread, so ApplyReport can touch the controls directly.
      state.Reporter = new Progress<ProgressReport>(state.ApplyReport);
      state.Worker = new BackgroundWorker();
      state.Worker.DoWork += state.DoWork;
      state.Worker.RunWorkerCompleted += state.OnWorkerCompleted;
      // The worker is started from Shown, not here, so that no report or completion can arrive
      // before the window exists on screen.
      state.Window.Shown += state.OnShown;
      // Accepts either a form or any control inside one. A null owner leaves the dialog unowned.
      var ownerForm = owner as Form ?? owner?.FindForm();
      state.Window.ShowDialog(ownerForm);
      return state.Outcome;
    }
    /// <summary>
    /// Result of one run. Succeeded and Cancelled are set by DoWork and are never both true.
    /// </summary>
    public class ProgressOutcome
    {
      public bool Succeeded { get; set; }
      public bool Cancelled { get; set; }
      public string ErrorMessage { get; set; }
      public object Result { get; set; }
      /// <summary>
      /// Also true when neither flag was set, for example when the window closed at system shutdown
      /// before the work ended. ErrorMessage is then null.
      /// </summary>
      public bool IsFaulted => !Succeeded && !Cancelled;
    }
    /// <summary>
    /// Snapshot sent by the work through the IProgress it receives. Null texts are replaced when
    /// applied.
    /// </summary>
    public class ProgressReport
    {
      public int Completed { get; set; }
      public int Total { get; set; }
      public string StatusText { get; set; }
      public string DetailText { get; set; }
    }
    /// <summary>
    /// Holds everything one dialog run shares between the UI-thread handlers and the worker thread.
    /// </summary>
    sealed class ProgressDialogState {
      public Form Window;
      public CancellationTokenSource CancelSource;
      public Button CancelButton;
      /// <summary>
      /// Set in DoWork's finally block. Once it is true, OnFormClosing lets the window close.
      /// </summary>
      public bool finished;
      public string Title;
      public Label StatusLabel;
      public Label DetailLabel;
      public int MaxValue;
      public ProgressBar Bar;
      public Label CountLabel;
      public ProgressOutcome Outcome;
      public Func<IProgress<ProgressReport>, CancellationToken, object> Work;
      public Progress<ProgressReport> Reporter;
      /// <summary>
      /// Set only in OnShown. It keeps OnWorkerCompleted from closing a window that was never
      /// shown.
      /// </summary>
      public bool CloseWhenDone;
      public BackgroundWorker Worker;
      internal void PaintTopStripe(object sender, PaintEventArgs e) {
        // Draws a three-pixel accent strip across the top edge of the window.
        using (var brush = new SolidBrush(FormStyler.ButtonColor)) e.Graphics.FillRectangle(brush, 0, 0, Window.Width, 3);
      }
      /// <summary>
      /// Only requests cancellation. The work has to observe the token, and the window stays open
      /// until the worker completes.
      /// </summary>
      internal void OnCancelPressed(object sender, EventArgs e) {
        CancelSource.Cancel();
        CancelButton.Enabled = false;
        CancelButton.Text = StringTable.CancellingText();
      }
      /// <summary>
      /// Vetoes every close while the work is still running, except at Windows shutdown. The close
      /// made by OnWorkerCompleted passes because finished is already true by then.
      /// </summary>
      internal void OnFormClosing(object sender, FormClosingEventArgs e) {
        if (finished || e.CloseReason == CloseReason.WindowsShutDown)
          return;
        e.Cancel = true;
        // A cancel is already pending, so the user is not asked again.
        if (CancelSource.IsCancellationRequested)
          return;
        // The default button is No. finished is checked again because the work may have ended
        // while the message box was open.
        if (MessageBox.Show(Window, StringTable.ConfirmCancelText(), Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes || finished)
          return;
        CancelSource.Cancel();
        CancelButton.Enabled = false;
        CancelButton.Text = StringTable.CancellingText();
      }
      /// <summary>
      /// Runs on the UI thread. It ignores reports that arrive after the window has been disposed.
      /// </summary>
      internal void ApplyReport(ProgressReport report) {
        if (Window.IsDisposed)
          return;
        StatusLabel.Text = report.StatusText ?? StringTable.DecodedString35();
        DetailLabel.Text = report.DetailText ?? StringTable.DecodedString35();
        // In determinate mode the count is capped at MaxValue, so a report of 250 against a
        // maximum of 200 shows 200. Reports with Completed at 0 change only the texts.
        if (MaxValue > 0 && report.Completed > 0) {
          var shown = Math.Min(report.Completed, MaxValue);
          Bar.Value = shown;
          CountLabel.Text = $"{StringTable.ProgressCountPrefix()}{shown}{StringTable.CachedString384()}{MaxValue}";
        } else if (report.Total > 0 && report.Completed > 0) {
          var percent = (int) ((double) report.Completed / report.Total * 100.0);
          Bar.Value = Math.Min(percent, 100);
          CountLabel.Text = $"{report.Completed}{StringTable.CachedString384()}{report.Total}";
        }
        // Repaints at once so that the labels update even while reports arrive quickly.
        Window.Refresh();
      }
      /// <summary>
      /// Runs on the worker thread. A cancel counts only if the work throws
      /// OperationCanceledException. Work that returns normally after a cancel request is recorded
      /// as a success.
      /// </summary>
      internal void DoWork(object sender, DoWorkEventArgs e) {
        try {
          Outcome.Result = Work(Reporter, CancelSource.Token);
          Outcome.Succeeded = true;
        } catch (OperationCanceledException) { Outcome.Cancelled = true; } catch (Exception ex) {
          // Only the message is kept for the caller. The full exception goes to the error log.
          Outcome.ErrorMessage = ex.Message;
          ServiceGateway.LogError(StringTable.TaskFailedPrefix() + Title + StringTable.TaskFailedSuffix(), ex);
        } finally {
          finished = true;
        }
      }
      /// <summary>
      /// Raised after DoWork has returned, so finished is already set and the close is allowed.
      /// </summary>
      internal void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
        if (CloseWhenDone && !Window.IsDisposed) {
          Window.Close();
          Window.Dispose();
        }
      }
      /// <summary>
      /// If finished is already set here, the window closes at once and the worker is not started.
      /// </summary>
      internal void OnShown(object sender, EventArgs e) {
        CloseWhenDone = true;
        if (finished) {
          Window.Close();
          Window.Dispose();
          return;
        }
        Worker.RunWorkerAsync();
      }
    }
  }
  /// <summary>
  /// Modal dialog that lists items for the user to confirm. It returns true only for Continue.
  /// </summary>
  public class ConfirmListDialog : Form {
    /// <summary>
    /// The using declaration disposes the form after ShowDialog returns, whichever button was
    /// pressed.
    /// </summary>
    public static bool ShowConfirmList(IWin32Window owner, string heading, string subheading, string[] items) {
      using var dialog = new ConfirmListDialog(heading, subheading, items);
      return dialog.ShowDialog(owner) == DialogResult.OK;
    }
    ConfirmListDialog(string heading, string subheading, string[] items) {
      FormStyler.ConfigureContainer(this);
      Text = StringTable.ConfirmDialogTitle(); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
      BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont;
      Paint += PaintTopStripe;
      var iconPanel = new Panel { Bounds = new Rectangle(24, 22, 44, 44), BackColor = FormStyler.GridBackground };
      // Draws a filled circle holding a downward arrow over a bar.
      iconPanel.Paint += (_, args) => {
        var graphics = args.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(FormStyler.ButtonColor);
        graphics.FillEllipse(brush, 1, 1, 41, 41);
        using var pen = new Pen(FormStyler.ButtonTextColor, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLine(pen, 21.5f, 11, 21.5f, 27);
        graphics.DrawLines(pen, new[] { new PointF(14.5f, 21), new PointF(21.5f, 28), new PointF(28.5f, 21) });
        graphics.DrawLine(pen, 13, 32, 30, 32);
      };
      Label headingLabel = new Label {
        Text = StringTable.ConfirmHeadingPrefix() + heading + StringTable.ConfirmHeadingSuffix(),
        UseMnemonic = false,
        Font = FormStyler.SubheadingFont,
        ForeColor = FormStyler.TextColor,
        Bounds = new Rectangle(82, 20, 398, 26)
      },
      subheadingLabel = new Label {
        Text = StringTable.ConfirmSubheadingPrefix() + subheading + StringTable.CachedString362(),
        Font = FormStyler.CaptionFont,
        ForeColor = FormStyler.DisabledTextColor,
        Bounds = new Rectangle(82, 47, 398, 20)
      };
      // Text is measured in device pixels, while the layout here uses 96-DPI units. Scale is never
      // below 1.
      var scale = Math.Max(1f, DeviceDpi / 96f);
      var top = 84;
      // Null items are treated as empty, which hides the list panel and moves the note up to y 84.
      items ??= Array.Empty<string>();
      var listPanel = new Panel { BackColor = FormStyler.WhiteColor, Location = new Point(24, 84), Visible = items.Length != 0 };
      listPanel.Paint += (_, args) => {
        using var pen = new Pen(FormStyler.BorderColor);
        args.Graphics.DrawRectangle(pen, 0, 0, listPanel.Width - 1, listPanel.Height - 1);
      };
      listPanel.Controls.Add(new Label { Text = StringTable.ConfirmListHeading(), Font = FormStyler.ButtonFont, ForeColor = FormStyler.TextColor, Bounds = new Rectangle(14, 12, 428, 20) });
      var itemTop = 38;
      foreach (var item in items) {
        const int textWidth = 410;
        // Measures at the scaled width and divides the height back. At 144 DPI the scale is 1.5,
        // so a measured 60 px becomes 40.
        var textHeight = (int) Math.Ceiling(TextRenderer.MeasureText(item, FormStyler.BodyFont,
            new Size((int) (textWidth * scale), 9999),
            TextFormatFlags.WordBreak).Height /
          scale);
        listPanel.Controls.Add(new Label { Text = StringTable.BulletText(), Font = FormStyler.BodyFont, ForeColor = FormStyler.ButtonColor, Bounds = new Rectangle(14, itemTop, 14, 20) });
        listPanel.Controls.Add(new Label { Text = item, UseMnemonic = false, Font = FormStyler.BodyFont, ForeColor = FormStyler.MutedTextColor, Bounds = new Rectangle(32, itemTop, textWidth, textHeight + 2) });
        // Each item advances the row by its wrapped height plus 8 px, so long items push later
        // ones down.
        itemTop += textHeight + 8;
      }
      // itemTop already ends below the last item, and 6 px of bottom padding is added.
      listPanel.Size = new Size(456, itemTop + 6);
      if (listPanel.Visible)
        top += listPanel.Height + 14;
      var noteLabel = new Label { Text = StringTable.ConfirmNoteText(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, top, 456, 36) };
      top += noteLabel.Height + 14;
      var okButton = CreateDialogButton(StringTable.ContinueText(), FormStyler.ButtonColor, FormStyler.ButtonTextColor, new Rectangle(24, top, 150, 36));
      okButton.FlatAppearance.BorderSize = 0;
      okButton.MouseEnter += (_, _) => okButton.BackColor = FormStyler.ButtonHoverColor;
      okButton.MouseLeave += (_, _) => okButton.BackColor = FormStyler.ButtonColor;
      okButton.DialogResult = DialogResult.OK;
      var backButton = CreateDialogButton(StringTable.GoBackText(), FormStyler.SandColor, FormStyler.SubtextColor, new Rectangle(310, top, 170, 36));
      backButton.DialogResult = DialogResult.Cancel;
      // The height fits the button row at top, 36 px for the buttons and a 20 px margin.
      ClientSize = new Size(504, top + 36 + 20);
      FormStyler.ClampFormToScreen(this);
      // Escape and the close box both produce Cancel through the Go Back button.
      CancelButton = backButton;
      Controls.AddRange(new Control[] { iconPanel, headingLabel, subheadingLabel, listPanel, noteLabel, okButton, backButton });
      // Clears focus on first show, so no button starts out focused.
      Shown += ClearActiveControl;
    }
    static Button CreateDialogButton(string text, Color backColor, Color foreColor, Rectangle bounds) => new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = backColor, ForeColor = foreColor, Font = FormStyler.ButtonFont, Cursor = Cursors.Hand, FlatAppearance = { BorderColor = FormStyler.BorderColor, BorderSize = 1 } };
    void PaintTopStripe(object sender, PaintEventArgs e) {
      using var brush = new SolidBrush(FormStyler.ButtonColor);
      e.Graphics.FillRectangle(brush, 0, 0, Width, 3);
    }
    void ClearActiveControl(object sender, EventArgs e) => ActiveControl = null;
  }
  /// <summary>
  /// Asks the user to pick a voucher name for each kind in the scope that the lookup reports as
  /// unused, and saves the choices as settings.
  /// </summary>
  public class VoucherDialog : Form {
    public const string ReceiptKind = "Receipt", PaymentKind = "Payment", ContraKind = "Contra";
    /// <summary>
    /// A kind that matches neither of the first two strings falls through to the contra name.
    /// </summary>
    public static string KindDisplayName(string kind) => kind == StringTable.DecodedString112() ? StringTable.ReceiptDisplayName() : kind == StringTable.CachedString430() ? StringTable.PaymentDisplayName() : StringTable.ContraDisplayName();
    static string KindLabel(string kind) => kind == StringTable.DecodedString112() ? StringTable.ReceiptLabelText() : kind == StringTable.CachedString430() ? StringTable.PaymentLabelText() : StringTable.ContraLabelText();
    /// <summary>
    /// One entry per prompted kind: the settings key taken from its display name, and the combo
    /// holding the user's choice.
    /// </summary>
    readonly List<(string Prefix, ComboBox Combo)> selections = new();
    VoucherDialog(string scope, List<string> kinds) {
      FormStyler.ConfigureContainer(this);
      Text = StringTable.VoucherDialogTitle(); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
      BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont;
      Controls.Add(new Label { Text = kinds.Count == 1 ? StringTable.SingleVoucherPrefix() + kinds[0] + StringTable.SingleVoucherSuffix() : StringTable.MultipleVoucherHeading(), Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor, Bounds = new Rectangle(24, 20, 500, 26), AutoSize = false });
      Controls.Add(new Label { Text = StringTable.VoucherInstructionText(), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, 48, 506, 38), AutoSize = false });
      var top = 96;
      foreach (var kind in kinds) {
        Controls.Add(new Label { Text = KindLabel(kind), Font = FormStyler.CaptionFont, ForeColor = FormStyler.SubtextColor, Bounds = new Rectangle(24, top + 4, 210, 22), AutoSize = false });
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = FormStyler.BodyFont, Bounds = new Rectangle(240, top, 290, 28) };
        foreach (var name in VoucherLookup.ListVoucherNames(scope, kind))
          combo.Items.Add(name);
        // Preselects the name that the lookup resolves for this kind. If it is not in the list,
        // the first item is chosen, and an empty list leaves nothing selected.
        var index = combo.Items.IndexOf(VoucherLookup.ResolveVoucherName(KindDisplayName(kind), kind, scope));
        combo.SelectedIndex = index >= 0 ? index : combo.Items.Count > 0 ? 0 : -1;
        Controls.Add(combo);
        selections.Add((KindDisplayName(kind), combo));
        // Each kind takes one 38 px row. The buttons go below the last row.
        top += 38;
      }
      var saveButton = FormStyler.CreatePrimaryButton(kinds.Count == 1 ? StringTable.SaveVoucherText() : StringTable.SaveVouchersText(), OnSave);
      saveButton.Bounds = new Rectangle(380, top + 14, 150, 34);
      var cancelButton = FormStyler.CreateOutlineButton(StringTable.CancelText(), OnCancel);
      cancelButton.Bounds = new Rectangle(298, top + 14, 74, 34);
      CancelButton = cancelButton;
      Controls.AddRange(new Control[] { saveButton, cancelButton });
      ClientSize = new Size(554, top + 66);
    }
    void OnSave(object sender, EventArgs e) {
      // Only Save sets this flag. Cancel, Escape and the close box all leave it false.
      confirmed = true;
      Close();
    }
    void OnCancel(object sender, EventArgs e) => Close();
    bool confirmed;
    /// <summary>
    /// Returns true without showing a dialog when no kind needs a name. It returns false only when
    /// the dialog is dismissed without saving.
    /// </summary>
    public static bool ShowAccountPrompt(Control owner, string scope, params string[] baseClasses) {
      // Duplicates are removed first, and a null array is treated as empty.
      var missing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Distinct(baseClasses ?? Array.Empty<string>()), kind => VoucherLookup.IsVoucherNameUnused(KindDisplayName(kind), kind, scope)));
      if (missing.Count == 0)
        return true;
      using var dialog = new VoucherDialog(scope, missing);
      dialog.ShowDialog(owner as Form ?? owner?.FindForm());
      if (!dialog.confirmed)
        return false;
      // Writes one setting per kind, keyed by the display-name prefix within the scope. Blank
      // selections, such as those from an empty combo, are skipped.
      foreach (var (prefix, combo) in dialog.selections) {
        var name = combo.SelectedItem?.ToString() ?? StringTable.DecodedString35();
        if (!string.IsNullOrWhiteSpace(name))
          SettingsStore.SetSetting(prefix, name, scope);
      }
      return true;
    }
  }
}

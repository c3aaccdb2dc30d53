/*
 * Runs a license activation dialog and a progress adapter. ScaledProgress places a sub-step's
 * progress reports inside a larger overall range. SettingsDialog, once shown, loads the system
 * identifier on a worker thread and then requests an activation, which returns a QR image. It then
 * polls the activation status every two seconds until a license key arrives or the server sends a
 * message. A typed code can be redeemed through the verify button instead. Every background result
 * returns to the UI thread through BeginInvoke, and the isCompleted flag keeps late results from
 * acting once activation has finished.
 */
using Allocation;
using App.Accounting;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LicenseClient = Allocation.LicenseClient;

namespace Ledger
{
    // ------------Progress scaling helper-----------
    internal sealed class ScaledProgress : IProgress<ProgressDialog.ProgressReport>
    {
        /// <summary>
        /// Target reporter; when it is null, Report does nothing.
        /// </summary>
        private readonly IProgress<ProgressDialog.ProgressReport> inner;
        /// <summary>
        /// Added to each forwarded Completed value. For example, offset 40 with a sub-report of
        /// Completed 5 forwards 45.
        /// </summary>
        private readonly int offset;
        /// <summary>
        /// Replaces the Total of every forwarded report, so the sub-step's own Total is discarded.
        /// </summary>
        private readonly int total;
        private readonly string prefix;

        public ScaledProgress(IProgress<ProgressDialog.ProgressReport> inner, int offset, int total, string prefix = null)
        {
            this.inner = inner; this.offset = offset; this.total = total; this.prefix = prefix;
        }

        /// <summary>
        /// Null reports are dropped. With a non-empty prefix, the status becomes prefix, separator
        /// and the report's text, and a null text joins as empty. Without a prefix, a null text
        /// falls back to DecodedString35.
        /// </summary>
        public void Report(ProgressDialog.ProgressReport report)
        {
            if (inner == null || report == null)
                return;

            inner.Report(new ProgressDialog.ProgressReport
            {
                Completed = offset + report.Completed,
                Total = this.total,
                StatusText = !string.IsNullOrEmpty(prefix)
                ? prefix + Localization.StringTable.StatusSeparator() + report.StatusText
                : report.StatusText ?? Localization.StringTable.DecodedString35(),
                DetailText = report.DetailText
            });
        }
    }
    //~~~~~~~~~~~~END~~~~~~
    //------------LICENSE FORM---------------------
    public sealed class SettingsDialog : Form
    {
        private readonly Label systemIdLabel;
        private readonly PictureBox qrPicture;
        private readonly Label statusLabel;
        private readonly TextBox codeBox;
        private readonly TextBox usernameBox;
        private readonly Button verifyButton;
        private readonly System.Windows.Forms.Timer pollTimer;

        /// <summary>
        /// Starts as DecodedString35 until ApplySystemId replaces it. RequestActivation returns
        /// early and VerifyCode shows an error while this is null or whitespace.
        /// </summary>
        private string systemId = Localization.StringTable.DecodedString35();
        /// <summary>
        /// Result of the last successful Activate call; CheckStatus reads its Token, Expiry and
        /// Nonce. It is cleared at the start of each request, so PollStatus does nothing until a
        /// new result is stored.
        /// </summary>
        private LicenseClient.ActivationResult activation;
        /// <summary>
        /// Trimmed username sent with the last activation request. OnUsernameLeave compares against
        /// it so an unchanged name does not request again.
        /// </summary>
        private string lastUsername = Localization.StringTable.DecodedString35();
        /// <summary>
        /// Set before a background status check and cleared in its UI callback, so ticks that
        /// arrive during a slow check are skipped rather than stacked.
        /// </summary>
        private bool isPolling;
        /// <summary>
        /// Set only in CompleteActivation. After that, activation and polling callbacks and
        /// username changes return early; the verify callback checks only IsDisposed.
        /// </summary>
        private bool isCompleted;

        /// <summary>
        /// Builds a fixed layout with absolute coordinates in a 470 by 600 client area. The
        /// username row sits at y 76, above the QR image, even though it is added later. Network
        /// work starts in OnShown, after the window handle exists, which the BeginInvoke calls
        /// need.
        /// </summary>
        public SettingsDialog()
        {
            FormStyler.ConfigureContainer(this);
            Text = Localization.StringTable.LicenseFormTitle();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = FormStyler.GridBackground;
            ClientSize = new Size(470, 600);
            FormStyler.ClampFormToScreen(this);

            Controls.Add(new Label
            {
                Text = Localization.StringTable.LicenseFormIntro(),
                Location = new Point(20, 16),
                Width = 430,
                Height = 22,
                ForeColor = FormStyler.MutedTextColor,
                Font = FormStyler.BodyFont
            });

            Controls.Add(new Label
            {
                Text = Localization.StringTable.SystemIdCaption(),
                Location = new Point(20, 44),
                Width = 140,
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.CaptionFont
            });

            systemIdLabel = new Label
            {
                Text = Localization.StringTable.SystemIdLoading(),
                Location = new Point(168, 44),
                Width = 280,
                ForeColor = FormStyler.DisabledTextColor,
                Font = FormStyler.BodyFont
            };
            Controls.Add(systemIdLabel);

            qrPicture = new PictureBox
            {
                Location = new Point(110, 108),
                Size = new Size(250, 250),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = FormStyler.WhiteColor
            };
            Controls.Add(qrPicture);

            statusLabel = new Label
            {
                Location = new Point(20, 366),
                Width = 430,
                Height = 36,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = FormStyler.DisabledTextColor,
                Font = FormStyler.CaptionFont,
                Text = Localization.StringTable.ScanPrompt()
            };
            Controls.Add(statusLabel);

            Controls.Add(new Label
            {
                Text = Localization.StringTable.UsernameCaption(),
                Location = new Point(20, 76),
                Width = 140,
                ForeColor = FormStyler.SubtextColor,
                Font = FormStyler.CaptionFont
            });

            // Prefilled with the machine name from LicenseClient and capped at 60 characters.
            // Leaving the box with a changed, trimmed value requests a fresh activation.
            usernameBox = new TextBox
            {
                Location = new Point(168, 73),
                Width = 280,
                Text = LicenseClient.GetMachineName()
            };
            usernameBox.MaxLength = 60;
            usernameBox.Leave += OnUsernameLeave;
            Controls.Add(usernameBox);

            Controls.Add(new Label
            {
                Text = Localization.StringTable.CodeInstructions(),
                Location = new Point(20, 410),
                Width = 430,
                Height = 34,
                ForeColor = FormStyler.DisabledTextColor,
                Font = FormStyler.CaptionFont
            });

            // Holds at most 8 characters, forced to upper case, in a font 2 points larger than the
            // body font.
            codeBox = new TextBox
            {
                Location = new Point(20, 450),
                Width = 160,
                MaxLength = 8,
                CharacterCasing = CharacterCasing.Upper,
                Font = new Font(FormStyler.BodyFont.FontFamily, FormStyler.BodyFont.Size + 2f)
            };
            Controls.Add(codeBox);

            verifyButton = FormStyler.CreateOutlineButton(Localization.StringTable.VerifyButtonText(), new EventHandler(this.OnVerifyClick));
            verifyButton.Location = new Point(192, 448);
            verifyButton.Width = 110;
            Controls.Add(verifyButton);

            Controls.Add(new Label
            {
                Text = Localization.StringTable.OnlineValidationNote(),
                Location = new Point(20, 492),
                Width = 430,
                Height = 34,
                ForeColor = FormStyler.DisabledTextColor,
                Font = FormStyler.CaptionFont
            });

            Button euBack = FormStyler.CreatePrimaryButton(Localization.StringTable.BackButtonText(), new EventHandler(this.OnBackClick));
            euBack.Location = new Point(20, 536);
            euBack.Width = 120;
            Controls.Add(euBack);

            // A Windows Forms timer, so Tick runs on the UI thread. It starts only after an
            // activation response arrives.
            pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 2000;
            pollTimer.Tick += new EventHandler(this.OnTimerTick);
            this.Shown += new EventHandler(this.OnShown);
            this.FormClosed += new FormClosedEventHandler(this.OnFormClosed);
        }

        /// <summary>
        /// Runs the license check on the thread pool so the dialog stays responsive while it loads.
        /// </summary>
        private void StartLoadSystemId() => Task.Run(LoadSystemId);

        /// <summary>
        /// Runs on the UI thread. The timer, the activation and the image are cleared before the
        /// call, so no polling continues against a previous username's activation while the new
        /// request is pending. The trimmed name is captured in a local before the worker starts.
        /// </summary>
        private void RequestActivation()
        {
            if (string.IsNullOrWhiteSpace(systemId))
                return;

            pollTimer.Stop();
            activation = null;
            qrPicture.Image = null;

            var o = (usernameBox.Text ?? Localization.StringTable.DecodedString35()).Trim();
            lastUsername = o;

            SetStatus(Localization.StringTable.ScanPrompt(), false);

            Task.Run(() =>
            {
                var oView = LicenseClient.Activate(systemId, o);

                // Posts the result back; it is discarded if the form was disposed or activation
                // completed while the request ran.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || isCompleted)
                        return;

                    if (!oView.IsActivated)
                    {
                        SetStatus(oView.ErrorMessage, true);
                        return;
                    }

                    // Stored before the QR is rendered, so polling still proceeds if rendering
                    // fails. In that case the status shows QrUnavailable and the timer starts
                    // anyway.
                    activation = oView;
                    try
                    {
                        qrPicture.Image = QrPayloadBuilder.CreateQrCodeBitmap(oView.Signature, 6);
                    }
                    catch (Exception oEx)
                    {
                        // A rendering exception is logged and treated like a missing image by the
                        // null check below.
                        ServiceGateway.LogError(Localization.StringTable.QrRenderFailed(), oEx);
                        qrPicture.Image = null;
                    }

                    if (qrPicture.Image == null)
                    {
                        SetStatus(Localization.StringTable.QrUnavailable(), true);
                        pollTimer.Start();
                        return;
                    }

                    SetStatus(Localization.StringTable.ScanQrPrompt(), false);
                    pollTimer.Start();
                }));
            });
        }

        /// <summary>
        /// Skips the tick while a check is in flight, after completion, or before any activation
        /// exists.
        /// </summary>
        private void PollStatus()
        {
            if (isPolling || isCompleted || activation == null)
                return;

            isPolling = true;
            Task.Run(CheckStatus);
        }

        /// <summary>
        /// Control text is read on the UI thread before Task.Run, because the worker must not touch
        /// controls.
        /// </summary>
        private void VerifyCode()
        {
            if (string.IsNullOrWhiteSpace(systemId))
            {
                SetStatus(Localization.StringTable.SystemIdMissing(), true);
                return;
            }

            // Disabled until the redeem call returns, which prevents duplicate submissions. The
            // callback enables it again unless the form is disposed.
            verifyButton.Enabled = false;
            SetStatus(Localization.StringTable.VerifyingCode(), false);

            string oCode = codeBox.Text;
            string oUser = usernameBox.Text;

            Task.Run(() =>
            {
                var oSave = LicenseClient.RedeemCode(oCode, systemId, oUser);
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed)
                        return;

                    verifyButton.Enabled = true;
                    if (oSave.IsValid)
                        CompleteActivation(oSave.LicenseKey);
                    else
                        SetStatus(oSave.Message, true);
                }));
            });
        }

        /// <summary>
        /// The flag is set before Close so pending callbacks stop acting. Close raises FormClosed,
        /// which disposes the timer. The confirmation then shows the license key between the prefix
        /// and suffix strings.
        /// </summary>
        private void CompleteActivation(string licenseKey)
        {
            isCompleted = true;
            pollTimer.Stop();
            Close();
            FormStyler.ShowMessageDialog(Localization.StringTable.ActivatedTitle(), Localization.StringTable.ActivatedMessagePrefix() + licenseKey + Localization.StringTable.ActivatedMessageSuffix(), true, false);
        }

        private void SetStatus(string text, bool isError)
        {
            // Null text is replaced; errors are shown in the danger color and other messages in
            // the disabled text color.
            statusLabel.Text = text ?? Localization.StringTable.DecodedString35();
            statusLabel.ForeColor = isError ? FormStyler.DangerColor : FormStyler.DisabledTextColor;
        }

        private void OnUsernameLeave(object sender, EventArgs e)
        {
            if (isCompleted)
                return;

            // Compares the trimmed text with the name last sent, so tabbing through an unchanged
            // box sends no new request.
            if ((usernameBox.Text ?? Localization.StringTable.DecodedString35()).Trim() == lastUsername)
                return;

            this.RequestActivation();
        }

        private void OnVerifyClick(object sender, EventArgs e) => this.VerifyCode();

        private void OnBackClick(object sender, EventArgs e)
        {
            this.Close();
        }

        private void OnTimerTick(object sender, EventArgs e) => this.PollStatus();

        private void OnShown(object sender, EventArgs e) => StartLoadSystemId();

        /// <summary>
        /// Stops and disposes the poll timer when the dialog closes by any path, including the back
        /// button.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            pollTimer.Stop();
            pollTimer.Dispose();
        }

        /// <summary>
        /// Runs on a worker thread. AppSerial is used only when HasAppSerial is true. ApplySystemId
        /// is posted to the UI thread: a blank identifier shows the unavailable hint and sends no
        /// request, while a valid one starts the first RequestActivation.
        /// </summary>
        private void LoadSystemId()
        {
            var oIdentity = LicenseService.CheckLicense();
            string oSystemId = oIdentity.HasAppSerial
                ? oIdentity.AppSerial
                : Localization.StringTable.DecodedString35();

            void ApplySystemId()
            {
                if (IsDisposed)
                    return;

                systemId = oSystemId;
                systemIdLabel.Text = string.IsNullOrWhiteSpace(oSystemId)
                    ? Localization.StringTable.SystemIdUnavailable()
                    : oSystemId;
                systemIdLabel.ForeColor = string.IsNullOrWhiteSpace(oSystemId)
                    ? FormStyler.DangerColor
                    : FormStyler.TextColor;

                if (string.IsNullOrWhiteSpace(oSystemId))
                    SetStatus(Localization.StringTable.SystemIdUnavailableHint(), true);
                else
                    this.RequestActivation();
            }

            BeginInvoke(new Action(ApplySystemId));
        }

        /// <summary>
        /// Runs on a worker thread using the stored activation. The callback clears isPolling
        /// before any other check. A valid result completes activation. A non-empty message stops
        /// the timer and shows it as an error, and a result with neither lets polling continue
        /// silently.
        /// </summary>
        private void CheckStatus()
        {
            var oSave = LicenseClient.FetchStatus(activation.Token, activation.Expiry, activation.Nonce);
            BeginInvoke(new Action(oFinish));
            void oFinish()
            {
                this.isPolling = false;
                if (this.IsDisposed || this.isCompleted)
                    return;

                if (oSave.IsValid)
                {
                    this.CompleteActivation(oSave.LicenseKey);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(oSave.Message))
                {
                    this.pollTimer.Stop();
                    this.SetStatus(oSave.Message, true);
                }
            }
        }
    }
    //~~~~~~~~~~~END~~~~~~~~
}

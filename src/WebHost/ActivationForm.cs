/*
 * Hosts a bridge control in a fixed-size dialog. The control writes two string entries into the
 * page state and resizes the window when the page reports a height. When the user closes the
 * window, the close is cancelled and handed to ConfirmClose. ConfirmClose closes at once if the
 * store is expired or local activation verifies. Otherwise it prompts: one answer sets the static
 * activated flag and closes, and if the store cannot show, the licence check restarts. Closing
 * always stops the store's polling.
 */
namespace WebHost
{
    public sealed partial class ActivationForm : System.Windows.Forms.Form
    {
        private sealed partial class ActivationClient : Bridge.BridgeControl
        {
            private readonly string hint;

            private readonly ActivationForm owner;

            public readonly LicenseNotifier store;

            /// <summary>
            /// The licence panel of the store fills the page at once; its close action closes the
            /// owner, which then asks ConfirmClose.
            /// </summary>
            public ActivationClient(ActivationForm v, string w) : base(nameof(ActivationForm))
            {
                owner = v;
                hint = w;
                store = new LicenseNotifier(this, null, v.Close);
                Persist();
            }

            /// <summary>
            /// Restarts the store with false and the hint passed in at construction.
            /// </summary>
            public void Persist()
            {
                store.Restart(false, hint);
            }

            protected override void Build()
            {
            }

            protected override void WriteState(System.Text.Json.Utf8JsonWriter v)
            {
                v.WriteString(Resources.Messages.po(), Resources.Messages.e());
                // The value is a message prefix followed by the app version.
                v.WriteString(Resources.Messages.aWM(), Resources.Messages.eR() + LicenseManager.GetAppVersion());
            }

            protected override void OnMessage(string v, string w)
            {
                int x;

                // Only a height message whose payload parses as an integer resizes the owner, and
                // other messages are ignored.
                if (v == Resources.Messages.BBp() && int.TryParse(w, out x))
                {
                    owner.ResizeToContent(x);
                }
            }
        }

        private static bool activated;

        private readonly ActivationClient client;

        private bool closingConfirmed; // 確認済みで閉じる場合は再確認しない

        private bool heightAdjusted; // ウィンドウ高の初期調整済み

        public static bool IsActivated()
        {
            return activated;
        }

        private static void SetActivated(bool v)
        {
            activated = v;
        }

        public static void ShowActivation(string v, string w)
        {
            using (ActivationForm x = new ActivationForm(w))
            {
                x.ShowDialog();
            }
        }

        private ActivationForm(string v)
        {
            Text = Resources.Messages.BEU();
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            BackColor = FormHelper.Background;

            try
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch
            {
            }

            // Scale factor from DPI, for example 144 DPI gives 1.5, so the initial client area
            // becomes 930 by 1050.
            float w = DeviceDpi / 96.0f;

            ClientSize = new System.Drawing.Size((int)(620.0f * w), (int)(700.0f * w));

            client = new ActivationClient(this, v ?? Resources.Messages.s());

            Controls.Add(client);

            FormClosing += HandleFormClosing;
            FormClosed += HandleFormClosed;
        }

        private async void ConfirmClose()
        {
            // An expired store or a verified local activation skips the prompt.
            if (client.store.IsExpired || LicenseManager.VerifyLocalActivation())
            {
                CloseConfirmed();

                return;
            }

            string v = await client.PromptAsync(Resources.Messages.BjE(), Resources.Messages.Bje(), Resources.Messages.BjF(), null, Resources.Messages.Bjf(), true);

            if (v == Resources.Messages.ar())
            {
                SetActivated(true);
                CloseConfirmed();

                return;
            }

            // Reached when the prompt returns any other answer, and the window stays open.
            if (!client.store.CanShow)
            {
                client.Persist();
            }
        }

        private void ResizeToContent(int v)
        {
            float w = DeviceDpi / 96.0f;

            System.Drawing.Rectangle x = System.Windows.Forms.Screen.FromControl(this).WorkingArea;

            // Clamps the page height between 360 scaled and the working-area height minus the
            // window frame and 20 pixels, for example 1.5 scale, v=500, area 1040 and frame 40
            // gives min(750, 980)=750, then max(540, 750)=750.
            int y = System.Math.Max((int)(360.0f * w),
                System.Math.Min((int)System.Math.Ceiling(v * w), x.Height - (Height - ClientSize.Height) - 20));

            // A change under 3 pixels is ignored, so near-identical reports don't resize the
            // window.
            if (System.Math.Abs(ClientSize.Height - y) < 3)
            {
                return;
            }

            ClientSize = new System.Drawing.Size(ClientSize.Width, y);

            if (!heightAdjusted)
            {
                // Centres the window vertically only on the first resize, and never moves its top
                // above the working area.
                Top = System.Math.Max(x.Top, x.Top + ((x.Height - Height) / 2));
            }

            heightAdjusted = true;
        }

        private void CloseConfirmed()
        {
            closingConfirmed = true;
            Close();
        }

        private void HandleFormClosing(object v, System.Windows.Forms.FormClosingEventArgs w)
        {
            // Only user-initiated closes are intercepted, and a confirmed close passes through
            // here.
            if (closingConfirmed || w.CloseReason != System.Windows.Forms.CloseReason.UserClosing)
            {
                return;
            }

            // The close is cancelled first because ConfirmClose is async and closes again later
            // through CloseConfirmed.
            w.Cancel = true;
            ConfirmClose();
        }

        private void HandleFormClosed(object v, System.Windows.Forms.FormClosedEventArgs w)
        {
            client.store.StopPolling();
        }
    }
}

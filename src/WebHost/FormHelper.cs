/*
 * The common look of the program's windows, and a message box for notices that no web view can
 * show.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WebHost
{
    public static class FormHelper
    {
        private static readonly Color background = Color.White;
        public static readonly Color TextColor = Color.FromArgb(32, 33, 36);
        private static readonly Font bodyFont = new Font("Segoe UI", 9f);
        public static Color Background => background;
        public static Font BodyFont => bodyFont;

        public static void ApplyStyle(Form form)
        {
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ForeColor = TextColor;
        }

        public static void SetMinimumSize(Form form, Size minimumSize) => form.MinimumSize = minimumSize;

        public static void ShowMessage(string title, string message, bool isSuccess, bool isWarning)
        {
            MessageBoxIcon icon = isSuccess ? MessageBoxIcon.Information : isWarning ? MessageBoxIcon.Warning : MessageBoxIcon.Error;
            MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
        }

        public static Button CreateButton(string text, System.EventHandler onClick)
        {
            var button = new Button { Text = text, Height = 32, Font = BodyFont, ForeColor = TextColor, BackColor = Background, FlatStyle = FlatStyle.System };
            button.Click += onClick;
            return button;
        }
    }
}

using System.Drawing;
using Allocation;
using App.Strings;

namespace Ledger;

/// <summary>Modal dialog showing a QR code built from the given values.</summary>
public sealed class ResultDialog : Form
{
    public ResultDialog(string caption, string details)
    {
        FormStyler.ConfigureContainer(this);
        Text            = StringTable.aIb();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false;
        MinimizeBox     = false;
        BackColor       = FormStyler.WhiteColor;
        ClientSize      = new Size(420, 500);

        FormStyler.ClampFormToScreen(this);

        Label heading = new()
        {
            Dock      = DockStyle.Top,
            Height    = 58,
            Padding   = new Padding(24, 18, 24, 0),
            ForeColor = FormStyler.MutedTextColor,
            Font      = FormStyler.BodyFont,
            Text      = StringTable.aIC()
        };

        Bitmap? qr;
        try   { qr = QrPayloadBuilder.CreateQrCodeBitmap(QrPayloadBuilder.BuildJsonPayload(caption, details), 8); }
        catch (Exception ex) { ServiceGateway.LogError(StringTable.aIc(), ex); qr = null; }

        PictureBox pic = new()
        {
            Dock      = DockStyle.Fill,
            SizeMode  = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Padding   = new Padding(24),
            Image     = qr
        };

        Label info = new()
        {
            Dock      = DockStyle.Bottom,
            Height    = 96,
            Padding   = new Padding(24, 8, 24, 0),
            ForeColor = FormStyler.DisabledTextColor,
            Font      = FormStyler.CaptionFont,
            Text      = qr == null
                        ? StringTable.aIE()
                        : StringTable.aID() + caption + StringTable.aId()
        };

        FlowLayoutPanel footer = new()
        {
            Dock          = DockStyle.Bottom,
            Height        = 52,
            FlowDirection = FlowDirection.RightToLeft,
            BackColor     = FormStyler.WhiteColor,
            Padding       = new Padding(24, 8, 24, 8),
        };

        footer.Controls.Add(FormStyler.CreatePrimaryButton(StringTable.afd(), (_, _) => Close()));

        Controls.Add(pic);
        Controls.Add(heading);
        Controls.Add(info);
        Controls.Add(footer);

        FormClosed += (_, _) =>
        {
            pic.Image = null;
            qr?.Dispose();
        };
    }
}

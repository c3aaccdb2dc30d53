/*
 * Builds a small JSON payload naming a ledger and an activation code, and renders any payload as a
 * QR bitmap.
 */
using System.Text;
using System.Text.Json;
using QRCoder;
using WebHost;

namespace Reconciliation;

public static class QrPayloadBuilder
{
    public static string BuildJsonPayload(string ledger, string activationCode)
    {
        MemoryStream ms = new(160);
        // The writer must be disposed before ms is read, because disposing flushes its buffered
        // bytes into the stream.
        using (Utf8JsonWriter writer = new(ms))
        {
            writer.WriteStartObject();
            writer.WriteString(Resources.Messages.QrTypePropertyName(), Resources.Messages.QrTypeValue());
            writer.WriteNumber(Resources.Messages.QrVersionPropertyName(), 1);
            writer.WriteString(Resources.Messages.QrLedgerPropertyName(), ledger ?? Resources.Messages.EmptyValue());
            writer.WriteString(Resources.Messages.QrCodePropertyName(), activationCode ?? Resources.Messages.EmptyValue());
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Uses error-correction level Q and at least 2 pixels per module. The PNG is decoded and
    /// copied into a new Bitmap, so the image no longer depends on the disposed stream. On any
    /// failure it logs the error and returns null.
    /// </summary>
    public static System.Drawing.Bitmap RenderQrCode(string payload, int pixelsPerModule = 8)
    {
        try
        {
            using QRCodeGenerator gen = new();
            using QRCodeData data = gen.CreateQrCode(payload ?? Resources.Messages.EmptyValue(), QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
            using MemoryStream ms = new(new PngByteQRCode(data).GetGraphic(Math.Max(2, pixelsPerModule), true));
            using System.Drawing.Image decoded = System.Drawing.Image.FromStream(ms);
            return new System.Drawing.Bitmap(decoded);
        }
        catch (Exception ex) { PageFetcher.LogError(Resources.Messages.QrGenerationTask(), ex); return null!; }
    }
}

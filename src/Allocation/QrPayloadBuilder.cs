/*
 * Produces the content of a QR code and the image for it. BuildJsonPayload writes a small JSON
 * object holding two fixed fields and the two caller values. CreateQrCodeBitmap encodes any string
 * as a QR image.
 */
#nullable enable

using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using App.Strings;
using Ledger;
using QRCoder;

namespace Allocation;

/// <summary>
/// Builds the JSON payload for a QR code and renders it as a bitmap.
/// </summary>
public static class QrPayloadBuilder
{
    public static string BuildJsonPayload(string? first, string? second)
    {
        var stream = new MemoryStream(160);
        // The writer must be disposed before the stream is read, because disposal flushes the
        // buffered JSON into the stream.
        using (var writer = new Utf8JsonWriter(stream, default(JsonWriterOptions)))
        {
            writer.WriteStartObject();
            writer.WriteString(StringTable.GetString951(), StringTable.GetString952());
            writer.WriteNumber(StringTable.CachedString357(), 1);
            // Null inputs are written as the DecodedString35 value, so both properties are always
            // present.
            writer.WriteString(StringTable.DecodedString50(), first ?? StringTable.DecodedString35());
            writer.WriteString(StringTable.GetString953(), second ?? StringTable.DecodedString35());
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static Bitmap? CreateQrCodeBitmap(string? payload, int pixelsPerModule = 8)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload ?? StringTable.DecodedString35(), QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
            // The module size is raised to at least 2 pixels, so 0 or negative input still gives a
            // readable image.
            using var png = new MemoryStream(new PngByteQRCode(data).GetGraphic(Math.Max(2, pixelsPerModule), true));
            using var image = Image.FromStream(png);
            // The image is copied into a new Bitmap so the result does not depend on the PNG
            // stream, which is disposed on return.
            return new Bitmap(image);
        }
        catch (Exception exception)
        {
            // Any failure is logged and reported as null rather than thrown.
            ServiceGateway.LogError(StringTable.GetString954(), exception);
            return null;
        }
    }
}

extern alias sidebar;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using sidebar::Ledger;
using Xunit;

namespace Tests.Sidebar
{
    /// <summary>
    /// The Ledger Match panel's statement import (choose, password, load, tag, merge) on a statement
    /// file the test writes. Which lines a file holds is decided by hidden strings (the header words
    /// that DetectColumnMap looks for), and the panel's rows by the store (hidden SQL): so a file gives
    /// no lines here, and the test follows the path as far as that, with no company chosen.
    /// </summary>
    public class StatementImportTests
    {
        [Fact]
        public void LockedStatementIsAskedForItsPasswordAgainFlaggedUntilItOpensThenMerged()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, LockedPdf("secret"));
            var asked = new List<bool>();
            try
            {
                var merged = LedgerMatchControl.ImportStatement(path, "", "Bank", flagged =>
                {
                    asked.Add(flagged);
                    return asked.Count == 1 ? "guess" : asked.Count == 2 ? "secret" : null;
                });
                Assert.Equal(new[] { false, true }, asked);
                Assert.Equal((0, 0, 0), merged);

                asked.Clear();
                Assert.Null(LedgerMatchControl.ImportStatement(path, "", "Bank", flagged =>
                {
                    asked.Add(flagged);
                    return asked.Count == 1 ? null : throw new InvalidOperationException("asked again after a cancel");
                }));
                Assert.Equal(new[] { false }, asked);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static readonly byte[] Padding =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// A one-page statement (a header row and one line) under the standard 40-bit security handler
        /// (revision 2) with the given user password.
        /// </summary>
        private static byte[] LockedPdf(string password)
        {
            Encoding latin1 = Encoding.GetEncoding(28591);
            byte[] padded = latin1.GetBytes(password).Concat(Padding).Take(32).ToArray();
            using var md5 = MD5.Create();
            byte[] owner = Rc4(md5.ComputeHash(padded).Take(5).ToArray(), padded);
            byte[] key = md5.ComputeHash(padded.Concat(owner).Concat(BitConverter.GetBytes(-4)).ToArray()).Take(5).ToArray();
            byte[] content = Rc4(md5.ComputeHash(key.Concat(new byte[] { 5, 0, 0, 0, 0 }).ToArray()).Take(10).ToArray(),
                latin1.GetBytes("BT /F1 9 Tf 20 160 Td (Date Narration Withdrawal Deposit Balance) Tj 0 -20 Td (01/04/2024 RENT 1500.00 0.00 8500.00) Tj ET"));
            string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 6 0 R >> >> /Contents 5 0 R >>",
                "<< /Filter /Standard /V 1 /R 2 /O <" + Hex(owner) + "> /U <" + Hex(Rc4(key, Padding)) + "> /P -4 >>",
                "<< /Length " + content.Length + " >>\nstream\n" + latin1.GetString(content) + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 7\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size 7 /Root 1 0 R /Encrypt 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return latin1.GetBytes(pdf.ToString());
        }

        private static byte[] Rc4(byte[] key, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
            }
            var output = new byte[data.Length];
            for (int k = 0, i = 0, j = 0; k < data.Length; k++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
                output[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
            }
            return output;
        }
    }
}

/*
 * Draws a fixed logo onto any Graphics at a chosen position and height, and shows a read-only grid
 * of bill allocations in a fixed-size dialog. LogoPainter holds the logo as design-space
 * rectangles plus a path string. That string is parsed into a GraphicsPath on the first draw and
 * kept in a static field for every later draw. DrawLogo maps design units to the caller's units
 * with one uniform scale factor and then restores the caller's Graphics state.
 * AllocationReportForm fills its grid once, in the constructor, from the list it is given.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Ledger;

namespace App.Accounting {
    //Parse SVG Path
    internal static class LogoPainter {
        /// <summary>
        /// Matches the largest x coordinate in PathData, so the drawn width is this value times the
        /// scale DrawLogo computes.
        /// </summary>
        public const float GlyphWidth = 1275.31f;
        /// <summary>
        /// The design-space height that DrawLogo stretches to the requested height; the underline
        /// ends at 198.75 + 13.33 = 212.08, so the whole drawing fits inside it.
        /// </summary>
        public const float DesignSize = 212.09f;
        public const float AspectRatio = 0.7544f;
        /// <summary>
        /// Filled with the foreground color in design units before the path; together they span x
        /// 21.33 to 234.66 and y 9.42 to 169.42.
        /// </summary>
        private static readonly RectangleF[] MarkRects = { new RectangleF(21.33f, 9.42f, 213.33f, 29.33f), new RectangleF(113.33f, 9.42f, 29.33f, 160), new RectangleF(21.33f, 9.42f, 17.33f, 46.67f), new RectangleF(217.33f, 9.42f, 17.33f, 46.67f)};
        /// <summary>
        /// Accent bar from y 198.75 to 212.08 and 256 units wide, below both the marks (bottom
        /// 169.42) and the path (lowest y 172.25), so the later accent fill never covers them.
        /// </summary>
        private static readonly RectangleF UnderlineRect = new RectangleF(0, 198.75f, 256f, 13.33f);
        /// <summary>
        /// Uses only absolute M, L, C and Z commands, with each letter written before its own
        /// coordinates and '.' as the decimal point, which is the only form ParsePath accepts.
        /// </summary>
        private const string PathData = "M279.40 132.57 C279.40 136.57 279.99 139.75 281.17 142.11 C282.35 144.46 284.29 146.17 287.00 147.23 C289.70 148.29 293.33 148.82 297.89 148.82 C302.36 148.82 306.70 148.17 310.90 146.87 C315.10 145.58 318.53 143.87 321.20 141.75 L325.08 147.76 C319.82 152.94 315.21 157.14 311.25 160.35 C307.29 163.57 303.70 166.04 300.48 167.77 C297.26 169.50 294.10 170.68 291.00 171.30 C287.90 171.93 284.54 172.25 280.93 172.25 C270.26 172.25 262.37 169.18 257.27 163.06 C252.17 156.94 249.62 147.80 249.62 135.63 L249.62 79.12 L233.02 71.11 L233.02 64.17 L281.05 61.22 L279.40 77.12 Z M322.14 171.66 L317.90 148.58 L317.90 78.18 L304.36 70.88 L304.36 63.93 L349.22 61.34 L347.69 77.71 L347.69 147.40 C348.47 148.19 349.51 149.03 350.81 149.94 C352.10 150.84 353.54 151.74 355.11 152.64 C356.68 153.55 358.24 154.37 359.81 155.12 C361.38 155.86 362.88 156.47 364.29 156.94 L364.29 162.00 L326.14 171.66 Z M422.92 157.29 L439.05 162.83 L439.05 169.42 L377.12 169.42 L377.12 162.83 L393.25 157.29 L393.25 29.55 C392.07 28.30 390.56 27.02 388.72 25.73 C386.87 24.43 384.68 23.10 382.13 21.72 C379.57 20.35 376.77 18.96 373.71 17.54 L373.71 11.42 L420.21 0.00 L424.92 0.00 L422.92 24.37 Z M524.88 102.31 L524.88 113.61 C516.64 115.18 509.96 116.83 504.86 118.56 C499.76 120.29 495.84 122.11 493.09 124.03 C490.34 125.96 488.48 128.06 487.50 130.33 C486.52 132.61 486.03 135.12 486.03 137.87 C486.03 143.05 487.30 146.85 489.85 149.29 C492.40 151.72 495.91 152.94 500.39 152.94 C503.69 152.94 506.65 152.19 509.28 150.70 C511.91 149.21 513.99 147.21 515.52 144.70 C517.05 142.18 517.81 139.40 517.81 136.34 L517.81 92.54 C517.81 86.73 516.38 82.26 513.52 79.12 C510.65 75.98 505.92 74.41 499.33 74.41 C496.42 74.41 493.56 74.66 490.73 75.17 C487.91 75.68 485.28 76.41 482.85 77.35 L488.38 69.70 C487.83 73.23 487.26 76.31 486.67 78.94 C486.08 81.57 485.48 83.81 484.85 85.65 C484.22 87.50 483.44 89.05 482.49 90.30 C481.24 92.19 479.47 93.56 477.20 94.42 C474.92 95.29 472.33 95.72 469.42 95.72 C465.74 95.72 462.93 95.01 461.01 93.60 C459.08 92.19 458.12 90.34 458.12 88.07 C458.12 85.00 459.55 81.89 462.42 78.71 C465.28 75.53 469.19 72.56 474.13 69.82 C479.08 67.07 484.73 64.85 491.09 63.17 C497.45 61.48 504.12 60.63 511.10 60.63 C520.21 60.63 527.43 61.99 532.77 64.70 C538.10 67.40 541.91 71.21 544.19 76.12 C546.46 81.02 547.60 86.85 547.60 93.60 L547.60 145.87 C547.60 148.15 547.93 150.01 548.60 151.47 C549.27 152.92 550.25 154.00 551.54 154.70 C552.84 155.41 554.47 155.76 556.43 155.76 C558.00 155.76 559.71 155.53 561.55 155.06 C563.40 154.59 565.30 153.84 567.26 152.82 L567.26 161.18 C563.26 164.63 559.00 167.32 554.49 169.24 C549.97 171.17 545.68 172.13 541.60 172.13 C536.57 172.13 532.37 171.09 529.00 169.01 C525.62 166.93 523.11 163.95 521.46 160.06 C519.81 156.17 518.87 151.45 518.64 145.87 L519.81 145.17 C518.40 151.05 516.16 156.02 513.10 160.06 C510.04 164.10 506.35 167.14 502.04 169.18 C497.72 171.23 492.85 172.25 487.44 172.25 C478.18 172.25 470.74 169.87 465.13 165.12 C459.52 160.37 456.71 153.33 456.71 143.99 C456.71 139.28 457.65 134.98 459.54 131.10 C461.42 127.21 464.81 123.62 469.72 120.33 C474.62 117.03 481.53 113.91 490.44 110.97 C499.35 108.02 510.83 105.14 524.88 102.31 Z M624.36 84.18 L624.36 157.76 L638.73 162.83 L638.73 169.42 L578.56 169.42 L578.56 162.83 L594.69 157.29 L594.69 89.71 C593.12 87.91 591.00 86.14 588.34 84.42 C585.67 82.69 582.10 80.73 577.62 78.53 L577.62 73.70 L613.65 60.16 L618.00 60.16 Z M652.85 162.83 L667.22 157.76 L667.22 101.13 C667.22 97.21 666.49 93.95 665.04 91.36 C663.59 88.77 661.39 86.83 658.45 85.53 C655.50 84.24 651.72 83.59 647.08 83.59 C642.06 83.59 637.27 84.34 632.72 85.83 C628.17 87.32 624.52 89.16 621.77 91.36 L617.77 85.95 C623.26 80.53 628.11 76.14 632.31 72.76 C636.51 69.39 640.33 66.80 643.79 64.99 C647.24 63.19 650.64 61.93 653.97 61.22 C657.31 60.52 660.86 60.16 664.63 60.16 C675.62 60.16 683.74 63.32 689.00 69.64 C694.26 75.96 696.89 85.59 696.89 98.54 L696.89 157.29 L713.25 162.83 L713.25 169.42 L652.85 169.42 Z M893.15 16.25 L875.02 13.31 L889.15 1.18 L895.74 1.18 L902.21 56.51 L892.09 57.57 L871.49 21.66 L879.02 30.38 C874.78 27.39 870.29 25.22 865.54 23.84 C860.79 22.47 855.67 21.78 850.18 21.78 C840.05 21.78 832.42 23.65 827.28 27.37 C822.14 31.10 819.56 36.50 819.56 43.56 C819.56 48.19 820.68 52.04 822.92 55.10 C825.16 58.16 828.24 60.73 832.16 62.81 C836.09 64.89 840.54 66.72 845.52 68.29 C850.51 69.86 855.75 71.47 861.24 73.11 C866.74 74.76 872.23 76.69 877.72 78.88 C883.22 81.08 888.24 83.91 892.79 87.36 C897.35 90.81 901.02 95.27 903.80 100.72 C906.59 106.18 907.98 112.99 907.98 121.15 C907.98 132.45 905.22 141.89 899.68 149.46 C894.15 157.04 886.46 162.73 876.61 166.54 C866.76 170.34 855.28 172.25 842.17 172.25 C833.46 172.25 825.67 171.77 818.80 170.83 C811.93 169.89 804.85 168.12 797.55 165.53 L788.48 120.33 L798.61 120.33 L829.34 165.06 L803.08 147.52 C809.52 150.74 815.38 153.06 820.68 154.47 C825.98 155.88 831.81 156.59 838.17 156.59 C847.27 156.59 854.75 155.63 860.59 153.70 C866.44 151.78 870.80 148.88 873.66 144.99 C876.53 141.11 877.96 136.26 877.96 130.45 C877.96 125.03 876.59 120.60 873.84 117.15 C871.09 113.69 867.46 110.87 862.95 108.67 C858.44 106.47 853.47 104.59 848.06 103.02 C842.64 101.45 837.26 99.84 831.93 98.19 C826.59 96.46 821.47 94.48 816.56 92.25 C811.66 90.01 807.32 87.20 803.55 83.83 C799.79 80.45 796.80 76.25 794.61 71.23 C792.41 66.21 791.31 60.05 791.31 52.75 C791.31 43.09 793.72 34.83 798.55 27.96 C803.38 21.10 810.30 15.82 819.33 12.13 C828.36 8.44 839.07 6.59 851.47 6.59 C859.24 6.59 866.40 7.34 872.96 8.83 C879.51 10.32 886.24 12.80 893.15 16.25 Z M984.98 60.16 C994.79 60.16 1002.99 62.15 1009.59 66.11 C1016.18 70.07 1021.30 75.88 1024.95 83.53 C1028.60 91.19 1030.78 100.62 1031.49 111.85 L953.07 111.85 L953.07 100.55 L1014.18 98.19 L1002.40 103.96 C1002.17 97.05 1001.29 91.32 999.76 86.77 C998.23 82.22 996.07 78.84 993.28 76.65 C990.49 74.45 986.98 73.35 982.74 73.35 C978.19 73.35 974.19 74.55 970.73 76.94 C967.28 79.33 964.59 83.18 962.67 88.48 C960.75 93.78 959.79 100.82 959.79 109.61 C959.79 118.64 961.34 126.19 964.44 132.28 C967.54 138.36 971.99 142.95 977.80 146.05 C983.61 149.15 990.59 150.70 998.76 150.70 C1002.44 150.70 1005.96 150.37 1009.29 149.70 C1012.63 149.03 1015.89 148.05 1019.06 146.76 C1022.24 145.46 1025.40 143.87 1028.54 141.99 L1031.25 149.17 C1026.46 153.96 1021.58 158.10 1016.59 161.59 C1011.61 165.08 1006.51 167.73 1001.29 169.54 C996.07 171.34 990.67 172.25 985.10 172.25 C974.27 172.25 964.85 169.95 956.84 165.36 C948.84 160.77 942.64 154.39 938.24 146.23 C933.84 138.06 931.65 128.61 931.65 117.85 C931.65 107.02 933.75 97.25 937.95 88.54 C942.14 79.82 948.23 72.92 956.19 67.82 C964.16 62.71 973.76 60.16 984.98 60.16 Z M1093.65 136.45 C1093.65 141.56 1095.28 145.36 1098.53 147.87 C1101.79 150.39 1106.64 151.64 1113.07 151.64 C1116.14 151.64 1119.47 151.33 1123.08 150.70 C1126.69 150.07 1130.58 149.13 1134.74 147.87 L1134.74 156.23 C1128.85 160.16 1123.61 163.28 1119.02 165.59 C1114.43 167.91 1110.31 169.58 1106.66 170.60 C1103.01 171.62 1099.54 172.13 1096.24 172.13 C1089.80 172.13 1084.17 171.05 1079.34 168.89 C1074.52 166.73 1070.75 163.44 1068.04 159.00 C1065.33 154.57 1063.98 148.97 1063.98 142.22 L1063.98 83.47 L1047.38 72.41 L1047.38 66.99 C1049.73 65.66 1052.21 64.23 1054.80 62.69 C1057.39 61.16 1060.04 59.54 1062.74 57.81 C1065.45 56.08 1068.16 54.30 1070.87 52.45 C1073.57 50.61 1076.18 48.76 1078.70 46.92 C1081.21 45.07 1083.60 43.21 1085.88 41.33 L1093.65 41.33 L1093.65 66.17 Z M1081.64 79.12 L1081.88 63.11 L1131.09 63.11 L1129.44 79.12 Z M1190.43 132.57 C1190.43 136.57 1191.01 139.75 1192.19 142.11 C1193.37 144.46 1195.31 146.17 1198.02 147.23 C1200.73 148.29 1204.36 148.82 1208.91 148.82 C1213.38 148.82 1217.72 148.17 1221.92 146.87 C1226.12 145.58 1229.55 143.87 1232.22 141.75 L1236.11 147.76 C1230.85 152.94 1226.24 157.14 1222.27 160.35 C1218.31 163.57 1214.72 166.04 1211.50 167.77 C1208.28 169.50 1205.12 170.68 1202.02 171.30 C1198.92 171.93 1195.57 172.25 1191.96 172.25 C1181.28 172.25 1173.39 169.18 1168.29 163.06 C1163.19 156.94 1160.64 147.80 1160.64 135.63 L1160.64 79.12 L1144.04 71.11 L1144.04 64.17 L1192.07 61.22 L1190.43 77.12 Z M1233.16 171.66 L1228.92 148.58 L1228.92 78.18 L1215.38 70.88 L1215.38 63.93 L1260.24 61.34 L1258.71 77.71 L1258.71 147.40 C1259.50 148.19 1260.54 149.03 1261.83 149.94 C1263.13 150.84 1264.56 151.74 1266.13 152.64 C1267.70 153.55 1269.27 154.37 1270.84 155.12 C1272.41 155.86 1273.90 156.47 1275.31 156.94 L1275.31 162.00 L1237.17 171.66 Z";
        /// <summary>
        /// Built on the first DrawLogo call and reused by every later call, so the string is parsed
        /// once per process.
        /// </summary>
        private static GraphicsPath cachedPath;
        /// <summary>
        /// x and y are in the caller's current units, and height is the output height; the width
        /// follows from the same scale, about 6.01 times the height.
        /// </summary>
        public static void DrawLogo(Graphics graphics, float x, float y, float height, Color foreColor, Color accentColor) {
            // Example: height 53 gives 53 / 212.09 ≈ 0.25, so the path's right edge at x 1275.31
            // lands about 318.7 units right of x.
            float scale = height / DesignSize;
            // Saving first lets the final Restore undo the smoothing, pixel offset and transform
            // changes below, leaving the caller's Graphics as it was.
            GraphicsState state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // With the default prepend order, points are scaled first and translated after, so x
            // and y stay unscaled while design coordinates shrink or grow; swapping the two calls
            // would also multiply the offset by scale.
            graphics.TranslateTransform(x, y); graphics.ScaleTransform(scale, scale);
            using (SolidBrush brush = new SolidBrush(foreColor)) { 
                // The marks are filled first, then the path; the ??-assignment parses PathData
                // into cachedPath only when it is still null.
                foreach (RectangleF rect in MarkRects) 
                { graphics.FillRectangle(brush, rect); } graphics.FillPath(brush, cachedPath ?? (cachedPath = ParsePath(PathData))); } 
                // The accent brush is separate and disposed before Restore runs.
                using (SolidBrush accent = new SolidBrush(accentColor)) { graphics.FillRectangle(accent, UnderlineRect); } graphics.Restore(state);
            }
        /// <summary>
        /// Walks the tokens with an index that each command moves past its own operands. The
        /// current point carries each segment's end into the next segment.
        /// </summary>
        private static GraphicsPath ParsePath(string data) {
            // Winding is the nonzero rule, SVG's default: overlapping subpaths wound the same way
            // stay filled instead of cancelling as they would under Alternate.
            GraphicsPath path = new GraphicsPath(FillMode.Winding);
            // Padding each letter with spaces splits letters glued to numbers, e.g. "M279.40
            // 132.57 C" becomes "M", "279.40", "132.57", "C"; the null separator splits on any
            // whitespace and RemoveEmptyEntries drops the blanks left by doubled spaces.
            string[] tokens = data.Replace("M", " M ").Replace("L", " L ").Replace("C", " C ").Replace("Z", " Z ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            //Read Point from SVG
            float Read(int index) { return float.Parse(tokens[index], System.Globalization.CultureInfo.InvariantCulture); }
            // PathData begins with M, so this starting value is never used as a segment start.
            PointF current = PointF.Empty;
            // The for header does not advance i; each case does: M and L consume 3 tokens, C
            // consumes 7 and Z consumes 1. A command cut short makes Read index past the array and
            // throw IndexOutOfRangeException.
            for (int i = 0; i < tokens.Length;) {
                string token = tokens[i];
                switch (token) {
                    case "M":
                        // A new figure keeps this subpath from joining the previous one; M only
                        // moves the current point and adds nothing to the path.
                        path.StartFigure();
                        current = new PointF(Read(i + 1), Read(i + 2));
                        i += 3; break;
                    case "L":
                        var end = new PointF(Read(i + 1), Read(i + 2));
                        // GraphicsPath connects consecutive segments of one figure, so these lines
                        // and curves form a single outline.
                        path.AddLine(current, end);
                        current = end; i += 3; break;
                    case "C":
                        var control1 = new PointF(Read(i + 1), Read(i + 2));
                        var control2 = new PointF(Read(i + 3), Read(i + 4));
                        var target = new PointF(Read(i + 5), Read(i + 6));
                        // Same operand order as SVG's C: start at the current point, two control
                        // points, then the end point.
                        path.AddBezier(current, control1, control2, target);
                        current = target; i += 7; break;
                    case "Z":
                        // Joins the last point back to the figure's start without moving current;
                        // in PathData every Z is followed by M or ends the string.
                        path.CloseFigure();
                        i++; break;
                    // Lowercase relative commands, other letters such as H or V, or a stray number
                    // after a command all land here; the message includes the offending token.
                    default: throw new FormatException("Invalid Point>" + tokens[i]);
                }
            }
            return path;
        }
    }

    /// <summary>
    /// A fixed-size dialog with a heading above a read-only grid that lists one row per allocation.
    /// </summary>
    public class AllocationReportForm : Form {
        public AllocationReportForm(string title, System.Collections.Generic.List<TaldeTor.Models.BillAllocation> rows) {
            FormStyler.ConfigureContainer(this); FormStyler.ClampFormToScreen(this); Text = title; Width = 640; Height = 440; StartPosition = FormStartPosition.CenterParent; BackColor = FormStyler.GridBackground; Font = FormStyler.BodyFont;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            // Columns are declared below, and cells are passed by position in Rows.Add, so that
            // call's argument order must match the column order.
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false };
            FormStyler.StyleDataGrid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", FillWeight = 20 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 40 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount", FillWeight = 20, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cost Centre", FillWeight = 10 });
            // A null list yields an empty grid instead of an exception.
            foreach (var item in rows ?? new System.Collections.Generic.List<TaldeTor.Models.BillAllocation>()) {
                // Amount is turned into text with two decimals and no grouping in the current
                // culture, e.g. 1234.5 becomes "1234.50".
                grid.Rows.Add(item.BillType, item.Name, item.Amount.ToString("0.00"), item.Side);
            }
            var lbl = new Label() { Text = "Bill-wise pending allocations for " + title, Dock = DockStyle.Top, Height = 40, Font = FormStyler.SubheadingFont, ForeColor = FormStyler.TextColor, BackColor = FormStyler.WhiteColor, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // Docking lays out the last added control first, so the label takes the top strip and
            // the grid fills the rest; adding them in the other order would put the label over the
            // grid's top rows.
            Controls.Add(grid); Controls.Add(lbl);
        }
    }
}

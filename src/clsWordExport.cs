/*
 * Builds a Word (.docx) evidence report with the Open XML SDK. The report has a bold title, a line
 * with the start time and item count, and one table: a header row that repeats on each page, then
 * one row per item with its number, an embedded PNG, the memo, and optionally the time and click
 * type. Export drives the whole path. For each item, GetImageBytes loads the image file or a
 * marker-rendered copy, re-encodes it as PNG and sizes it through CalcSize. The bytes go into a
 * new image part, whose relationship id and a running drawing id pass through CreateDataRow and
 * CreateImageCell to BuildDrawing. CreateTableGrid, CreateHeaderRow and CreateDataRow must apply
 * the column flags in clsExportOptions the same way, or the grid, header and rows will disagree on
 * cell count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace EbiEbi
{
    /// <summary>
    /// 証拠一覧を Word(.docx) に出力する。
    /// 列構成は設定に応じて可変 : No, 画像, メモ, 日時(任意), 種別(任意)。
    /// 画像は垂直中央配置、セル間罫線あり、見出し行は最上部で各ページ繰り返し。
    /// </summary>
    public static class clsWordExport
    {
        // セル内の画像の最大サイズ(px)。多すぎると1行が1ページに収まらなくなるため控えめに。
        private const int IMG_MAX_W = 380;
        private const int IMG_MAX_H = 200;

        // 1px = 9525 EMU (96 DPI 想定)
        private const long EMU_PER_PX = 9525L;

        /// <summary>
        /// items を Word に書き出す。
        /// </summary>
        public static void Export(string outputPath, string sessionId, DateTime startedAt,
                                  IList<EvidenceItem> items, clsExportOptions opts,
                                  IProgress<ExportProgress> progress = null)
        {
            // Null options fall back to defaults, so the column flags can be read below without
            // null checks.
            if (opts == null) opts = new clsExportOptions();

            // Disposing the package at the end of this using block writes it to outputPath, so
            // Save has to run inside the block.
            using (WordprocessingDocument doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = doc.AddMainDocumentPart();
                mainPart.Document = new Document();
                Body body = mainPart.Document.AppendChild(new Body());

                // SessionID (見出し)
                body.AppendChild(CreateTextParagraph(sessionId ?? "EbiEbi", true, 28, JustificationValues.Left));
                // 開始日時 / 件数
                body.AppendChild(CreateTextParagraph("開始: " + startedAt.ToString("yyyy-MM-dd HH:mm:ss") +
                                                     "  ／  件数: " + items.Count, false, 18, JustificationValues.Left));

                // 表(列構成は設定で可変)
                Table table = new Table();
                // Table properties come before the grid and the rows, because that is the element
                // order a table expects.
                table.AppendChild(CreateTableProperties());
                table.AppendChild(CreateTableGrid(opts));

                // 見出し行(各ページのヘッダーとして繰り返す)
                table.AppendChild(CreateHeaderRow(opts));

                // Each drawing gets its own DocProperties id, starting at 1 and advancing once per
                // row.
                uint imageId = 1;
                int current = 0;
                foreach (EvidenceItem item in items)
                {
                    current++;
                    // Progress is reported before the item is processed: the first report is (1,
                    // n) and the last is (n, n).
                    if (progress != null) progress.Report(new ExportProgress(current, items.Count));

                    byte[] bytes;
                    int imgW, imgH;
                    // A missing or unreadable image file throws here, and the exception leaves
                    // Export with the document still being disposed.
                    GetImageBytes(item, opts.IncludeMarker, out bytes, out imgW, out imgH);

                    // Every item gets its own image part, even when two items share a file. The
                    // part type is always Png because GetImageBytes always re-encodes to PNG.
                    ImagePart imagePart = mainPart.AddImagePart(ImagePartType.Png);
                    using (MemoryStream ms = new MemoryStream(bytes))
                        imagePart.FeedData(ms);
                    // This relationship id is the only link between the row's picture and the
                    // bytes just stored.
                    string relId = mainPart.GetIdOfPart(imagePart);

                    table.AppendChild(CreateDataRow(item, relId, imgW, imgH, imageId, opts));
                    imageId++;
                }

                body.AppendChild(table);

                // 用紙 A4
                body.AppendChild(CreateSectionProperties());

                // Writes the document XML into its part before the package is closed.
                mainPart.Document.Save();
            }
        }

        /// <summary>
        /// The PNG bytes keep the full resolution of the source; only the displayed size from
        /// CalcSize is reduced.
        /// </summary>
        internal static void GetImageBytes(EvidenceItem item, bool showMarker,
                                          out byte[] bytes, out int targetW, out int targetH)
        {
            if (showMarker)
            {
                // The size comes from the rendered bitmap, so it follows whatever
                // clsCapture.RenderMarkedFromFile returns rather than the file on disk.
                using (Bitmap rendered = clsCapture.RenderMarkedFromFile(item.OriginalPath, item.MarkerX, item.MarkerY, item.Type))
                using (MemoryStream ms = new MemoryStream())
                {
                    rendered.Save(ms, ImageFormat.Png);
                    bytes = ms.ToArray();
                    CalcSize(rendered.Width, rendered.Height, out targetW, out targetH);
                }
            }
            else
            {
                // A Bitmap built from a path keeps that file locked until disposed; the using
                // block releases it once the PNG is encoded.
                using (Bitmap src = new Bitmap(item.OriginalPath))
                using (MemoryStream ms = new MemoryStream())
                {
                    src.Save(ms, ImageFormat.Png);
                    bytes = ms.ToArray();
                    CalcSize(src.Width, src.Height, out targetW, out targetH);
                }
            }
        }

        /// <summary>
        /// Takes the tighter of the two ratios, so width and height both fit while the aspect ratio
        /// is kept. For example, 1520x400 gives min(0.25, 0.5) = 0.25 and an output of 380x100. A
        /// 100x50 image gives a ratio of 3.8, which is clamped to 1, so it stays 100x50. A 1520x2
        /// image gives a height of 0.5, which truncates to 0 and is raised to 1.
        /// </summary>
        private static void CalcSize(int srcW, int srcH, out int outW, out int outH)
        {
            double scale = Math.Min((double)IMG_MAX_W / srcW, (double)IMG_MAX_H / srcH);
            if (scale > 1.0) scale = 1.0;   // 拡大はしない
            outW = Math.Max(1, (int)(srcW * scale));
            outH = Math.Max(1, (int)(srcH * scale));
        }

        // =================================================================================
        // TableProperties : 全幅 + 罫線(外枠 + セル内部罫線)
        // =================================================================================
        private static TableProperties CreateTableProperties()
        {
            // Width 5000 in Pct units is fiftieths of a percent, which makes the table full width.
            // Border Size is in eighths of a point, so 4 draws half-point lines.
            return new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
                new TableLook { Val = "04A0" });
        }

        // 列幅は設定に応じて可変（含める列の分だけ追加）。
        // 表全体の幅は 600+4500+3000+(日時1800)+(種別1100) と増減する。
        private static TableGrid CreateTableGrid(clsExportOptions opts)
        {
            // Widths are in twentieths of a point, and the columns are added in the same order as
            // the header and data cells, giving three to five columns.
            TableGrid grid = new TableGrid();
            grid.AppendChild(new GridColumn { Width = "600" });
            grid.AppendChild(new GridColumn { Width = "4500" });
            grid.AppendChild(new GridColumn { Width = "3000" });
            if (opts.IncludeTime) grid.AppendChild(new GridColumn { Width = "1800" });
            if (opts.IncludeAction) grid.AppendChild(new GridColumn { Width = "1100" });
            return grid;
        }

        private static TableRow CreateHeaderRow(clsExportOptions opts)
        {
            // The TableHeader mark repeats the row on each page. It works here because this row is
            // the table's first row.
            TableRow row = new TableRow(
                new TableRowProperties(new TableHeader())); // 各ページで繰り返す

            row.AppendChild(CreateHeaderCell("No"));
            row.AppendChild(CreateHeaderCell("画像"));
            row.AppendChild(CreateHeaderCell("メモ"));
            if (opts.IncludeTime) row.AppendChild(CreateHeaderCell("日時"));
            if (opts.IncludeAction) row.AppendChild(CreateHeaderCell("種別"));

            return row;
        }

        private static TableCell CreateHeaderCell(string text)
        {
            // Clear shading with a Fill value gives the header cell a solid grey background.
            TableCell cell = new TableCell(
                new TableCellProperties(
                    new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "DDDDDD" },
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));

            // Font sizes are in half-points, so 20 means 10 pt.
            cell.AppendChild(CreateTextParagraph(text, true, 20, JustificationValues.Center));

            return cell;
        }

        /// <summary>
        /// Cells are appended in the same order and under the same flags as CreateHeaderRow, so
        /// each column lines up with its heading.
        /// </summary>
        private static TableRow CreateDataRow(EvidenceItem item, string relId, int imgW, int imgH, uint imageId, clsExportOptions opts)
        {
            TableRow row = new TableRow();

            // No
            row.AppendChild(CreateValueCell(item.No.ToString(), JustificationValues.Center, true));

            // 画像
            row.AppendChild(CreateImageCell(relId, imgW, imgH, imageId, item.No));

            // メモ（改行ごとに段落を分ける）
            row.AppendChild(CreateValueCell(item.Memo ?? string.Empty, JustificationValues.Left, false));

            // The time is written with a fixed pattern, independent of the current culture's date
            // order.
            if (opts.IncludeTime)
                row.AppendChild(CreateValueCell(item.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss"), JustificationValues.Center, false));

            if (opts.IncludeAction)
                row.AppendChild(CreateTypeCell(item.Type));

            return row;
        }

        /// <summary>
        /// Writes one paragraph per line, because a newline inside a Text element is not shown as a
        /// line break. Empty text still gives one empty paragraph, which keeps the cell valid.
        /// </summary>
        private static TableCell CreateValueCell(string text, JustificationValues justify, bool bold)
        {
            TableCell cell = new TableCell(
                new TableCellProperties(
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));

            string t = text ?? string.Empty;
            // CRLF is normalised first, so "a\r\nb" becomes two lines without a trailing \r. A
            // lone \r is not treated as a break.
            string[] lines = t.Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines)
                cell.AppendChild(CreateTextParagraph(line, bold, 20, justify));

            return cell;
        }

        private static TableCell CreateTypeCell(ClickType type)
        {
            // Every type other than Left is shown in blue as a right click.
            bool left = (type == ClickType.Left);
            TableCell cell = new TableCell(
                new TableCellProperties(
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));

            Paragraph p = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
            Run r = new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = "20" },
                    new DocumentFormat.OpenXml.Wordprocessing.Color { Val = left ? "C00000" : "0066CC" }),
                new Text(left ? "左クリック" : "右クリック"));
            p.AppendChild(r);
            cell.AppendChild(p);
            return cell;
        }

        private static TableCell CreateImageCell(string relId, int imgW, int imgH, uint imageId, int no)
        {
            TableCell cell = new TableCell(
                new TableCellProperties(
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));

            Paragraph p = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center }));

            Run r = new Run();
            // The item number is only used to name the drawing, for example "Image_3".
            r.AppendChild(BuildDrawing(relId, imgW, imgH, imageId, "Image_" + no));
            p.AppendChild(r);
            cell.AppendChild(p);
            return cell;
        }

        // =================================================================================
        // 段落ヘルパ
        // =================================================================================
        private static Paragraph CreateTextParagraph(string text, bool bold, int sizeHalfPt, JustificationValues justify)
        {
            Paragraph p = new Paragraph(
                new ParagraphProperties(new Justification { Val = justify }));
            RunProperties rp = new RunProperties();
            if (bold) rp.AppendChild(new Bold());
            rp.AppendChild(new FontSize { Val = sizeHalfPt.ToString() });
            Run r = new Run(rp);
            // Preserve keeps leading and trailing spaces, such as those around the separator in
            // the info line.
            Text t = new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve };
            r.AppendChild(t);
            p.AppendChild(r);
            return p;
        }

        // OpenXml SDK だけで Inline 画像を組む
        private static Drawing BuildDrawing(string relationshipId, int widthPx, int heightPx, uint id, string name)
        {
            // At 96 DPI, a 380 px width becomes 380 × 9525 = 3,619,500 EMU, about 3.96 inches.
            long cx = widthPx * EMU_PER_PX;
            long cy = heightPx * EMU_PER_PX;

            // The Extent and the Transform2D extents both use cx and cy, so the frame and the
            // picture have the same size. NoChangeAspect keeps the ratio when the image is resized
            // in Word.
            return new Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = cx, Cy = cy },
                    new DW.EffectExtent
                    {
                        LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L
                    },
                    new DW.DocProperties { Id = id, Name = name },
                    new DW.NonVisualGraphicFrameDrawingProperties(
                        new A.GraphicFrameLocks { NoChangeAspect = true }),
                    new A.Graphic(
                        new A.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties { Id = 0U, Name = name + ".png" },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(
                                    new A.Blip { Embed = relationshipId, CompressionState = A.BlipCompressionValues.Print },
                                    new A.Stretch(new A.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset { X = 0L, Y = 0L },
                                        new A.Extents { Cx = cx, Cy = cy }),
                                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
                )
                {
                    // Zero distances leave no extra text gap around the inline picture inside its
                    // cell.
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U
                });
        }

        private static SectionProperties CreateSectionProperties()
        {
            // The page is A4 portrait in twentieths of a point (11906 × 16838). Each margin is
            // 720, which is half an inch.
            return new SectionProperties(
                new PageSize { Width = 11906U, Height = 16838U },                       // A4
                new PageMargin { Top = 720, Right = 720U, Bottom = 720, Left = 720U, Header = 720U, Footer = 720U, Gutter = 0U });
        }
    }
}

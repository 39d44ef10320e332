using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace EbiEbi
{
    /// <summary>
    /// 証拠一覧を Excel(.xlsx) に出力する。
    /// 列構成は Word 出力と同じ : No, 画像, メモ, 日時(任意), 種別(任意)。見出し行は印刷時に各ページで繰り返す。
    /// </summary>
    public static class clsExcelExport
    {
        /// <summary>
        /// Row 1 holds the title and row 2 the summary. Row 3 stays blank. Data starts at row 5.
        /// </summary>
        private const int HEADER_ROW = 4;
        // 画像の周りの余白(px)
        private const int IMG_PAD = 4;

        public static void Export(string outputPath, string sessionId, DateTime startedAt,
                                  IList<EvidenceItem> items, clsExportOptions opts,
                                  IProgress<ExportProgress> progress = null)
        {
            // A null opts means every optional column plus the marker.
            if (opts == null) opts = new clsExportOptions();

            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.Worksheets.Add("エビデンス");

                ws.Cell(1, 1).Value = sessionId ?? "EbiEbi";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = "開始: " + startedAt.ToString("yyyy-MM-dd HH:mm:ss") + "  ／  件数: " + items.Count;

                // 見出し行
                List<string> headers = new List<string> { "No", "画像", "メモ" };
                if (opts.IncludeTime) headers.Add("日時");
                if (opts.IncludeAction) headers.Add("種別");
                for (int c = 0; c < headers.Count; c++)
                    ws.Cell(HEADER_ROW, c + 1).Value = headers[c];
                IXLRange header = ws.Range(HEADER_ROW, 1, HEADER_ROW, headers.Count);
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDDDDD");
                header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // 列幅（文字数単位。画像列は Word と同じ最大幅 380px が収まる幅）
                ws.Column(1).Width = 6;
                ws.Column(2).Width = 56;
                ws.Column(3).Width = 40;
                int col = 4;
                // Optional columns are packed from column 4, so without the time column, the type
                // column takes column 4. A value of 0 means the column is not shown.
                int timeCol = opts.IncludeTime ? col++ : 0;
                int typeCol = opts.IncludeAction ? col++ : 0;
                if (timeCol > 0) ws.Column(timeCol).Width = 20;
                if (typeCol > 0) ws.Column(typeCol).Width = 12;

                int row = HEADER_ROW;
                int current = 0;
                foreach (EvidenceItem item in items)
                {
                    current++;
                    // Incremented before writing, so the first item lands on HEADER_ROW + 1.
                    row++;
                    // Reported before the item is written. Current counts from 1.
                    progress?.Report(new ExportProgress(current, items.Count));

                    ws.Cell(row, 1).Value = item.No;
                    ws.Cell(row, 1).Style.Font.Bold = true;
                    ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    clsWordExport.GetImageBytes(item, opts.IncludeMarker, out byte[] bytes, out int imgW, out int imgH);
                    using (MemoryStream ms = new MemoryStream(bytes))
                        ws.AddPicture(ms).MoveTo(ws.Cell(row, 2), IMG_PAD, IMG_PAD).WithSize(imgW, imgH);
                    // 行の高さはポイント（1px = 0.75pt）
                    ws.Row(row).Height = (imgH + IMG_PAD * 2) * 0.75;

                    // CRLF is reduced to LF so in-cell line breaks show correctly once wrapping is
                    // on.
                    ws.Cell(row, 3).Value = (item.Memo ?? string.Empty).Replace("\r\n", "\n");
                    ws.Cell(row, 3).Style.Alignment.WrapText = true;

                    if (timeCol > 0)
                    {
                        ws.Cell(row, timeCol).Value = item.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss");
                        ws.Cell(row, timeCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }

                    if (typeCol > 0)
                    {
                        bool left = item.Type == ClickType.Left;
                        IXLCell cell = ws.Cell(row, typeCol);
                        cell.Value = left ? "左クリック" : "右クリック";
                        cell.Style.Font.Bold = true;
                        cell.Style.Font.FontColor = XLColor.FromHtml(left ? "#C00000" : "#0066CC");
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                }

                // With no items, row stays at HEADER_ROW, so the borders cover only the header.
                IXLRange table = ws.Range(HEADER_ROW, 1, row, headers.Count);
                table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                table.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // Repeats the header row on every printed page.
                ws.PageSetup.SetRowsToRepeatAtTop(HEADER_ROW, HEADER_ROW);

                wb.SaveAs(outputPath);
            }
        }
    }
}

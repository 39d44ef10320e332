using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EbiEbi
{
    /// <summary>
    /// 証拠一覧を HTML に出力する。画像は data URI で埋め込み、1 ファイルで完結させる。
    /// 列構成は Word 出力と同じ : No, 画像, メモ, 日時(任意), 種別(任意)。
    /// </summary>
    public static class clsHtmlExport
    {
        public static void Export(string outputPath, string sessionId, DateTime startedAt,
                                  IList<EvidenceItem> items, clsExportOptions opts,
                                  IProgress<ExportProgress> progress = null)
        {
            if (opts == null) opts = new clsExportOptions();
            // Escaped once and reused in both <title> and <h1>.
            string title = Encode(sessionId ?? "EbiEbi");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"ja\"><head><meta charset=\"utf-8\"><title>" + title + "</title>");
            sb.AppendLine("<style>body{font-family:sans-serif;margin:16px}table{border-collapse:collapse}" +
                          "th,td{border:1px solid #888;padding:4px 8px;vertical-align:middle}th{background:#ddd}" +
                          ".no{text-align:center;font-weight:bold}.c{text-align:center}.left{color:#c00000;font-weight:bold}.right{color:#0066cc;font-weight:bold}</style>");
            sb.AppendLine("</head><body>");
            sb.AppendLine("<h1>" + title + "</h1>");
            // Uses the full item count, matching the Total passed to progress.
            sb.AppendLine("<p>開始: " + startedAt.ToString("yyyy-MM-dd HH:mm:ss") + "  ／  件数: " + items.Count + "</p>");
            sb.AppendLine("<table>");
            sb.Append("<tr><th>No</th><th>画像</th><th>メモ</th>");
            if (opts.IncludeTime) sb.Append("<th>日時</th>");
            if (opts.IncludeAction) sb.Append("<th>種別</th>");
            sb.AppendLine("</tr>");

            int current = 0;
            foreach (EvidenceItem item in items)
            {
                current++;
                progress?.Report(new ExportProgress(current, items.Count));

                clsWordExport.GetImageBytes(item, opts.IncludeMarker, out byte[] bytes, out int imgW, out int imgH);
                // メモは改行を <br> にして残す
                string memo = Encode((item.Memo ?? string.Empty).Replace("\r\n", "\n")).Replace("\n", "<br>");

                sb.Append("<tr><td class=\"no\">" + item.No + "</td>");
                // width and height keep the displayed size equal to the size the Word export
                // computes.
                sb.Append("<td><img alt=\"No." + item.No + "\" width=\"" + imgW + "\" height=\"" + imgH +
                          "\" src=\"data:image/png;base64," + Convert.ToBase64String(bytes) + "\"></td>");
                sb.Append("<td>" + memo + "</td>");
                if (opts.IncludeTime)
                    sb.Append("<td class=\"c\">" + item.CapturedAt.ToString("yyyy-MM-dd HH:mm:ss") + "</td>");
                if (opts.IncludeAction)
                    sb.Append(item.Type == ClickType.Left
                        ? "<td class=\"c left\">左クリック</td>"
                        : "<td class=\"c right\">右クリック</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table>");
            sb.AppendLine("</body></html>");
            // UTF-8 without a BOM, as declared by the meta charset.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>HTML の特殊文字だけを置き換える（日本語はそのまま残す）</summary>
        private static string Encode(string text)
        {
            // & must be replaced first. Otherwise the & in "&lt;" would become "&amp;lt;". Single
            // quotes are left as they are, since every attribute uses double quotes.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}

/*
 * xUnit tests that export the same three items to Excel, Word and HTML, once with default options
 * and once with time, action and marker all off. Each test then reads the files back to check
 * columns, pictures and memo handling. MakeItems supplies the shared input: three white 200 x 100
 * PNGs in an originals folder, with item 2 a right click and each memo holding a CRLF and angle
 * brackets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace EbiEbi.Tests
{
    public class ExportTests
    {
        private static List<EvidenceItem> MakeItems(string dir)
        {
            var items = new List<EvidenceItem>();
            for (int i = 1; i <= 3; i++)
            {
                string path = Path.Combine(dir, "originals", i.ToString("D6") + ".png");
                TestUtil.WritePng(path, 200, 100, Color.White);
                items.Add(TestUtil.Item(i, path, i == 2 ? ClickType.Right : ClickType.Left, "メモ" + i + "\r\n<次の行>"));
            }
            return items;
        }

        private static readonly clsExportOptions NoOptional =
            new clsExportOptions { IncludeTime = false, IncludeAction = false, IncludeMarker = false };

        [Fact]
        public void Excel_WritesColumnsByOptionsPicturesAndMemoLines()
        {
            string dir = TestUtil.NewTempDir();
            var items = MakeItems(dir);
            string all = Path.Combine(dir, "all.xlsx"), none = Path.Combine(dir, "none.xlsx");
            var reports = new List<int>();
            // SyncProgress reports synchronously, so the list is complete when Export returns; the
            // standard Progress<T> could deliver reports later through a synchronization context.
            clsExcelExport.Export(all, "EbiEbi_x", DateTime.Now, items, new clsExportOptions(), new SyncProgress(p => reports.Add(p.Current)));
            clsExcelExport.Export(none, "EbiEbi_x", DateTime.Now, items, NoOptional);

            Assert.Equal(new[] { 1, 2, 3 }, reports);
            using (var wb = new XLWorkbook(all))
            {
                var ws = wb.Worksheet(1);
                // With default options the header is row 4 and data starts at row 5, so row 6 is
                // item 2, the right click.
                Assert.Equal(new[] { "No", "画像", "メモ", "日時", "種別" }, Enumerable.Range(1, 5).Select(c => ws.Cell(4, c).GetString()));
                // The CRLF in the memo is stored as a single line feed.
                Assert.Equal("メモ1\n<次の行>", ws.Cell(5, 3).GetString());
                Assert.Equal("右クリック", ws.Cell(6, 5).GetString());
                Assert.Equal(3, ws.Pictures.Count);
            }
            using (var wb = new XLWorkbook(none))
                Assert.Equal("", wb.Worksheet(1).Cell(4, 4).GetString());
        }

        [Fact]
        public void Word_WritesColumnsByOptionsPicturesAndMemoParagraphs()
        {
            string dir = TestUtil.NewTempDir();
            var items = MakeItems(dir);
            string all = Path.Combine(dir, "all.docx"), none = Path.Combine(dir, "none.docx");
            clsWordExport.Export(all, "EbiEbi_x", DateTime.Now, items, new clsExportOptions());
            clsWordExport.Export(none, "EbiEbi_x", DateTime.Now, items, NoOptional);

            using (var doc = WordprocessingDocument.Open(all, false))
            {
                var rows = doc.MainDocumentPart.Document.Body.Descendants<W.TableRow>().ToList();
                // One header row plus one row per item.
                Assert.Equal(4, rows.Count);
                Assert.Equal(5, rows[0].Elements<W.TableCell>().Count());
                // The first item's memo cell holds one paragraph per memo line, two here.
                Assert.Equal(2, rows[1].Elements<W.TableCell>().ElementAt(2).Elements<W.Paragraph>().Count());
                Assert.Equal(3, doc.MainDocumentPart.ImageParts.Count());
            }
            using (var doc = WordprocessingDocument.Open(none, false))
                Assert.Equal(3, doc.MainDocumentPart.Document.Body.Descendants<W.TableRow>().First().Elements<W.TableCell>().Count());
        }

        [Fact]
        public void Html_StandsAloneEscapesMemoAndFollowsOptions()
        {
            string dir = TestUtil.NewTempDir();
            var items = MakeItems(dir);
            string all = Path.Combine(dir, "all.html"), none = Path.Combine(dir, "none.html");
            clsHtmlExport.Export(all, "EbiEbi_<x>", DateTime.Now, items, new clsExportOptions());
            clsHtmlExport.Export(none, "EbiEbi_x", DateTime.Now, items, NoOptional);

            string html = File.ReadAllText(all);
            Assert.Contains("<th>日時</th><th>種別</th>", html);
            // The CRLF becomes <br>, and angle brackets in both the memo and the title are
            // escaped.
            Assert.Contains("メモ1<br>&lt;次の行&gt;", html);
            Assert.Contains("EbiEbi_&lt;x&gt;", html);
            // Splitting on the data-URI prefix counts embedded images: three images give four
            // pieces, and four minus one is three.
            Assert.Equal(3, html.Split(new[] { "data:image/png;base64," }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("日時", File.ReadAllText(none));
        }

        [Fact]
        public void MarkerOption_ChangesTheExportedPicture()
        {
            string dir = TestUtil.NewTempDir();
            var item = MakeItems(dir)[0];
            // The pixel at the marker position differs between the marked and plain images, while
            // the reported size equals the 200 x 100 source.
            clsWordExport.GetImageBytes(item, true, out byte[] marked, out int w, out int h);
            clsWordExport.GetImageBytes(item, false, out byte[] plain, out _, out _);
            using (var a = new Bitmap(new MemoryStream(marked)))
            using (var b = new Bitmap(new MemoryStream(plain)))
            {
                Assert.NotEqual(a.GetPixel(item.MarkerX, item.MarkerY).ToArgb(), b.GetPixel(item.MarkerX, item.MarkerY).ToArgb());
                Assert.Equal((200, 100), (w, h));
            }
        }

        /// <summary>
        /// IProgress implementation that invokes the callback on the calling thread right away.
        /// </summary>
        private sealed class SyncProgress : IProgress<ExportProgress>
        {
            private readonly Action<ExportProgress> m_report;
            public SyncProgress(Action<ExportProgress> report) { m_report = report; }
            public void Report(ExportProgress value) => m_report(value);
        }
    }
}

/*
 * Exercises clsSession saving and loading a session folder and frmMain restoring one through its
 * non-public LoadSession, with TestUtil supplying temp folders, sample items and reflection
 * access. Test parallelism is switched off for the whole assembly because tests repoint the static
 * clsSettings.FilePath and change clsTheme's static state, so concurrent tests could read each
 * other's settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EbiEbi.Tests
{
    public class SessionTests
    {
        [Fact]
        public void SaveThenLoad_KeepsEveryFieldInOrder()
        {
            string dir = TestUtil.NewTempDir();
            var started = new DateTime(2026, 12, 1, 9, 30, 15);
            // The list order deliberately runs against the file numbers (000002 before 000001),
            // and the first memo has a line break and non-ASCII text, so the round trip must keep
            // list position and memo content.
            var items = new List<EvidenceItem>
            {
                TestUtil.Item(1, Path.Combine(dir, "originals", "000002.png"), ClickType.Right, "行1\r\n行2"),
                TestUtil.Item(2, Path.Combine(dir, "originals", "000001.png"), ClickType.Left, ""),
            };
            // A negative X checks that signed capture coordinates survive saving.
            items[0].CaptureBounds = new Rectangle(-100, 20, 640, 480);

            clsSession.Save(dir, "EbiEbi_20261201_093015", started, items);
            SessionLoadResult result = clsSession.Load(dir);

            Assert.Equal("EbiEbi_20261201_093015", result.SessionId);
            Assert.Equal(started, result.StartedAt);
            Assert.Equal(2, result.Items.Count);
            EvidenceItem a = result.Items[0];
            Assert.Equal(items[0].OriginalPath, a.OriginalPath);
            Assert.Equal(ClickType.Right, a.Type);
            Assert.Equal("行1\r\n行2", a.Memo);
            Assert.Equal(new Rectangle(-100, 20, 640, 480), a.CaptureBounds);
            // Comparing tuples checks all five values in one assertion.
            Assert.Equal((items[0].ClickX, items[0].ClickY, items[0].MarkerX, items[0].MarkerY, items[0].CapturedAt),
                         (a.ClickX, a.ClickY, a.MarkerX, a.MarkerY, a.CapturedAt));
            Assert.Equal(2, result.Items[1].No);
        }

        [Fact]
        public void Load_ThrowsOnMissingOrBrokenFile()
        {
            string dir = TestUtil.NewTempDir();
            // An empty folder has no session.json, and ThrowsAny also accepts derived exceptions
            // such as a file-not-found error.
            Assert.ThrowsAny<IOException>(() => clsSession.Load(dir));
            File.WriteAllText(Path.Combine(dir, "session.json"), "{ broken");
            // Any exception type is accepted for malformed JSON, so the parser's exact error is
            // not pinned.
            Assert.ThrowsAny<Exception>(() => clsSession.Load(dir));
        }
            [Fact]
        public void MainWindowLoadSession_ShowsCardsAndContinuesAfterHighestFileNumber()
        {
            // Points settings at an empty file so the form does not read the machine's real
            // settings.
            TestUtil.UseFreshSettings();
            string dir = TestUtil.NewTempDir();
            string a = Path.Combine(dir, "originals", "000002.png");
            string b = Path.Combine(dir, "originals", "000005.png");
            TestUtil.WritePng(a, 64, 48, Color.Red);
            TestUtil.WritePng(b, 64, 48, Color.Blue);
            // This stray file is not in the session, yet the expected m_captureSeq of 9 shows it
            // still counts: files 2, 5 and 9 give 9.
            TestUtil.WritePng(Path.Combine(dir, "originals", "_tmp_000009.png"), 8, 8, Color.Green);
            // Item 1 points at 000005 and item 2 at 000002, so the expected memo order shows items
            // stay in saved order, not file-name order.
            clsSession.Save(dir, "EbiEbi_x", DateTime.Now, new List<EvidenceItem>
            {
                TestUtil.Item(1, b, ClickType.Left, "first"),
                TestUtil.Item(2, a, ClickType.Right, "second"),
            });
            // The save name comes from this separate text file, not from session.json.
            File.WriteAllText(Path.Combine(dir, "save_name.txt"), "保存A");

            using (frmMain form = new frmMain())
            {
                TestUtil.Call(form, "LoadSession", dir);

                var items = TestUtil.Field<List<EvidenceItem>>(form, "m_lstItems");
                Assert.Equal(new[] { "first", "second" }, items.ConvertAll(x => x.Memo));
                // One thumbnail card is expected per loaded item.
                Assert.Equal(2, TestUtil.Field<Dictionary<EvidenceItem, ucThumbnail>>(form, "m_dictThumbs").Count);
                Assert.Equal(9, TestUtil.Field<int>(form, "m_captureSeq"));
                Assert.Equal("保存A", TestUtil.Field<string>(form, "m_strSaveName"));
                // Assert.Same requires the first loaded item object itself to be selected, not an
                // equal copy.
                Assert.Same(items[0], TestUtil.Field<EvidenceItem>(form, "m_currentItem"));
            }
        }
    }
}

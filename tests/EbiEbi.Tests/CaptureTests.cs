/*
 * xUnit tests for screen capture, thumbnail and marker rendering, and for the main window's
 * renumbering and click handling. The main-window tests start from fresh settings and a new
 * temporary session folder. They reach frmMain's private members through TestUtil helpers that
 * take member names as strings.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace EbiEbi.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void RenderThumbnail_ScalesDownOnlyAndMarksClickInTypeColour()
        {
            using (Bitmap src = new Bitmap(800, 400))
            {
                using (Graphics g = Graphics.FromImage(src))
                    g.Clear(Color.White);

                // With a 400 x 280 limit on the 800 x 400 source, the smaller ratio, 0.5, gives
                // the asserted 400 x 200 and moves the click at (400, 200) to (200, 100). The 2000
                // x 2000 limit is larger than the source, so the source size is kept.
                using (Bitmap left = clsCapture.RenderThumbnail(src, 400, 200, ClickType.Left, 400, 280))
                using (Bitmap right = clsCapture.RenderThumbnail(src, 400, 200, ClickType.Right, 400, 280))
                using (Bitmap small = clsCapture.RenderThumbnail(src, 0, 0, ClickType.Left, 2000, 2000))
                {
                    Assert.Equal(new Size(400, 200), left.Size);
                    Assert.Equal(src.Size, small.Size);
                    // マーカーは縮小後の位置 (200, 100) に描かれる
                    Color l = left.GetPixel(200, 100), r = right.GetPixel(200, 100);
                    Assert.True(l.R > l.B + 30, "left click is red: " + l);
                    Assert.True(r.B > r.R + 30, "right click is blue: " + r);
                    Assert.Equal(Color.White.ToArgb(), left.GetPixel(10, 10).ToArgb());
                }
            }
        }

        [Fact]
        public void RenderMarkedFromFile_LeavesFileFreeToMove()
        {
            string dir = TestUtil.NewTempDir();
            string path = Path.Combine(dir, "originals", "000001.png");
            TestUtil.WritePng(path, 120, 90, Color.White);

            using (Bitmap marked = clsCapture.RenderMarkedFromFile(path, 60, 45, ClickType.Left))
            {
                Assert.Equal(new Size(120, 90), marked.Size);
                Assert.NotEqual(Color.White.ToArgb(), marked.GetPixel(60, 45).ToArgb());
                // Moving the file while the rendered bitmap is still alive succeeds only if the
                // renderer no longer holds the file open.
                File.Move(path, path + ".moved");
            }
        }

        [Fact]
        public void CaptureRegion_ReturnsTheRegionAndItsBounds()
        {
            Rectangle rect = new Rectangle(10, 20, 64, 32);
            using (Bitmap bmp = clsCapture.CaptureRegion(rect, out Rectangle bounds))
            {
                Assert.Equal(rect, bounds);
                Assert.Equal(rect.Size, bmp.Size);
            }
        }

        [Fact]
        public void MainWindowRenumber_RenamesToDisplayOrderAndRefusesForeignFiles()
        {
            TestUtil.UseFreshSettings();
            string dir = TestUtil.NewTempDir();
            string orig = Path.Combine(dir, "originals");
            string p1 = Path.Combine(orig, "000001.png"), p3 = Path.Combine(orig, "000003.png");
            TestUtil.WritePng(p1, 10, 10, Color.Red);
            TestUtil.WritePng(p3, 20, 20, Color.Blue);

            using (frmMain form = new frmMain())
            {
                // Display order is the reverse of the file numbers: item 1 points at 000003.png
                // (20 px, blue) and item 2 at 000001.png (10 px, red).
                var items = TestUtil.Field<List<EvidenceItem>>(form, "m_lstItems");
                items.Add(TestUtil.Item(1, p3, ClickType.Left, "blue"));
                items.Add(TestUtil.Item(2, p1, ClickType.Left, "red"));
                TestUtil.SetField(form, "m_strSessionDir", dir);

                Assert.Equal(2, (int)TestUtil.Call(form, "RenumberFilesOnDisk"));
                // After renumbering, the first item owns 000001.png, and the 20 px width below
                // shows that it now holds the former 000003.png image.
                Assert.Equal(p1, items[0].OriginalPath);
                // Reading through an in-memory copy keeps this bitmap from holding the file open
                // during the later moves.
                using (Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(p1))))
                    Assert.Equal(20, b.Width);
                Assert.Equal(new[] { "000001.png", "000002.png" },
                    Directory.GetFiles(orig).Select(Path.GetFileName).OrderBy(x => x).ToArray());

                // 一覧に無いファイルが行き先にあれば、何も動かさずに断る
                string foreign = Path.Combine(orig, "_tmp_000002.png");
                File.WriteAllText(foreign, "x");
                // Reversing the list means both files would have to change names, so the call has
                // work that it must refuse.
                items.Reverse();
                Assert.Throws<IOException>(() => TestUtil.Call(form, "RenumberFilesOnDisk"));
                // The failed call leaves paths and files as they were: the reversed list's second
                // item still points at 000001.png.
                Assert.Equal(p1, items[1].OriginalPath);
                Assert.True(File.Exists(p1) && File.Exists(foreign));
            }
        }
            [Fact]
        public void MainWindowClick_CapturesInsideTheRegionOnlyAndNotWhilePaused()
        {
            TestUtil.UseFreshSettings();
            string dir = TestUtil.NewTempDir();
            using (frmMain form = new frmMain())
            {
                TestUtil.SetField(form, "m_strSessionDir", dir);
                TestUtil.SetField(form, "m_captureRegion", (Rectangle?)new Rectangle(100, 50, 80, 60));
                var items = TestUtil.Field<List<EvidenceItem>>(form, "m_lstItems");

                // The first click, at (300, 300), lies outside the 80 x 60 region at (100, 50).
                // The second is inside but made while the pause key is held, so neither click is
                // recorded.
                TestUtil.Call(form, "OnHookClick", null, new ClickEventArgs((nint)1, 300, 300, ClickType.Left));
                TestUtil.SetField(form, "m_keyHeld", true);
                TestUtil.Call(form, "OnHookClick", null, new ClickEventArgs((nint)1, 120, 70, ClickType.Left));
                Assert.Empty(items);

                TestUtil.SetField(form, "m_keyHeld", false);
                TestUtil.Call(form, "OnHookClick", null, new ClickEventArgs((nint)1, 120, 70, ClickType.Right));
                // Waits for pending saves so the PNG and the session data exist before they are
                // read.
                TestUtil.Call(form, "WaitPendingSaves");

                EvidenceItem item = Assert.Single(items);
                // The marker is relative to the region, (120 - 100, 70 - 50) = (20, 20), and the
                // saved image has the region's 80 x 60 size.
                Assert.Equal((1, ClickType.Right, 20, 20), (item.No, item.Type, item.MarkerX, item.MarkerY));
                Assert.Equal(Path.Combine(dir, "originals", "000001.png"), item.OriginalPath);
                using (Bitmap png = new Bitmap(new MemoryStream(File.ReadAllBytes(item.OriginalPath))))
                    Assert.Equal(new Size(80, 60), png.Size);
                Assert.Single(clsSession.Load(dir).Items);
            }
        }
    }
}

/*
 * Tests the helpers that keep layout, window position, last capture region and theme in one shared
 * settings file, including how each one falls back on missing or bad values. Every test first
 * calls UseFreshSettings, so each one writes to its own new, empty settings file in a temp folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EbiEbi.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsFile_KeepsOtherKeysAndLayoutFallsBackOnBadValues()
        {
            TestUtil.UseFreshSettings();
            // The layout is saved first and the theme written afterwards, so the asserts check
            // that each write keeps keys written by the other helper.
            clsLayout.Save(new LayoutSettings { Mode = LayoutMode.HistoryOnly, SplitTopBottom = 300, SplitLeftRight = 500 });
            clsSettings.Set("Theme", "2");

            LayoutSettings back = clsLayout.Load();
            Assert.Equal((LayoutMode.HistoryOnly, 300, 500), (back.Mode, back.SplitTopBottom, back.SplitLeftRight));
            Assert.Equal("2", clsSettings.Get("Theme"));

            // Appends an unknown mode number and a line with no key and value; the test expects
            // the default TopBottom, not the earlier saved HistoryOnly, and no exception.
            File.AppendAllText(clsSettings.FilePath, "LayoutMode=7\r\nbroken line\r\n");
            Assert.Equal(LayoutMode.TopBottom, clsLayout.Load().Mode);
        }

        [Fact]
        public void Window_RestoredOnlyWhereItStillLiesOnAScreen()
        {
            TestUtil.UseFreshSettings();
            using (Form form = new Form { StartPosition = FormStartPosition.CenterScreen })
            {
                // A position of 50000,50000 lies on no screen, so Apply must leave the form's
                // centred start position alone.
                clsSettings.Set("WindowBounds", "50000,50000,800,600");
                clsWindow.Apply(form);
                Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);

                // An on-screen position switches the form to Manual placement at that point, and
                // the value "1" restores the maximized state.
                clsSettings.Set("WindowBounds", "40,30,800,600");
                clsSettings.Set("WindowMaximized", "1");
                clsWindow.Apply(form);
                Assert.Equal(FormStartPosition.Manual, form.StartPosition);
                Assert.Equal(new Point(40, 30), form.Location);
                Assert.Equal(FormWindowState.Maximized, form.WindowState);
            }
        }

        [Fact]
        public void Region_LastIsKeptAndFittedToTheScreens()
        {
            TestUtil.UseFreshSettings();
            // Nothing is saved yet in the fresh file, so null is expected.
            Assert.Null(clsRegion.LoadLast());
            clsRegion.SaveLast(new Rectangle(10, 20, 300, 200));
            Assert.Equal(new Rectangle(10, 20, 300, 200), clsRegion.LoadLast());

            Rectangle screen = SystemInformation.VirtualScreen;
            // A rectangle wholly right of the virtual screen cannot be fitted and gives null.
            Assert.Null(clsRegion.Normalize(new Rectangle(screen.Right + 100, 0, 50, 50)));
            // A 100×40 region starting 50 px before the right edge is clipped to 50×40, the part
            // inside the virtual screen.
            Assert.Equal(Rectangle.FromLTRB(screen.Right - 50, screen.Top, screen.Right, screen.Top + 40),
                         clsRegion.Normalize(new Rectangle(screen.Right - 50, screen.Top, 100, 40)));
        }

        [Fact]
        public void Theme_SetThemeSavesRaisesChangedAndInitializeReadsItBack()
        {
            TestUtil.UseFreshSettings();
            // Counts Changed raises; the handler is removed in finally because the static event
            // outlives the test.
            int changed = 0;
            EventHandler handler = (s, e) => changed++;
            clsTheme.Changed += handler;
            try
            {
                // One SetTheme call is expected to raise Changed exactly once.
                clsTheme.SetTheme(AppTheme.SolarizedDark);
                Assert.Equal(1, changed);
                Assert.True(clsTheme.Pal.IsDark);

                clsTheme.SetTheme(AppTheme.Sakura);
                // Initialize rereads the stored value, which shows SetTheme persisted Sakura.
                clsTheme.Initialize();
                Assert.Equal(AppTheme.Sakura, clsTheme.Current);
                Assert.False(clsTheme.Pal.IsDark);

                // An undefined number falls back to System.
                clsSettings.Set("Theme", "99");
                clsTheme.Initialize();
                Assert.Equal(AppTheme.System, clsTheme.Current);
            }
            finally
            {
                clsTheme.Changed -= handler;
            }
        }

        [Fact]
        public void ThemeApply_ColoursTheControlTreeButLeavesCardsToThemselves()
        {
            TestUtil.UseFreshSettings();
            clsTheme.SetTheme(AppTheme.Dark);
            var item = TestUtil.Item(1, "none.png", ClickType.Left, "");
            using (Form form = new Form())
            using (ucThumbnail card = new ucThumbnail(item, false))
            {
                TextBox text = new TextBox();
                Panel panel = new Panel();
                panel.Controls.Add(text);
                form.Controls.Add(panel);
                form.Controls.Add(card);
                // The text box sits inside the panel, so it is only coloured if Apply walks nested
                // controls; the card gets CardBack instead of the plain back colour.
                clsTheme.Apply(form);

                Assert.Equal(clsTheme.Pal.Back, panel.BackColor);
                Assert.Equal(clsTheme.Pal.InputBack, text.BackColor);
                Assert.Equal(clsTheme.Pal.CardBack, card.BackColor);
            }
        }
    }
}

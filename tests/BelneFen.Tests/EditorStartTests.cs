/*
 * Opens an empty project and checks three things: the menu command lists the three BelneFen
 * windows, each menu path opens its window, and the window list marks the last-opened window with
 * an asterisk.
 */
using Xunit;

namespace BelneFen.Tests
{
    public class EditorStartTests
    {
        [Fact]
        public void OpensEachWindowByItsMenuPath()
        {
            using var h = new Harness();
            h.Open(h.Project("p"));
            // Carriage returns are stripped so the expected text matches whatever line endings the
            // output writer uses.
            Assert.Equal("BelneFen/BelneFen\nBelneFen/Belneza Publisher\nBelneFen/Belneza Tools\n", h.Do("menu").Replace("\r", ""));
            Assert.Contains("== Belneza Store ==", h.Do("menu BelneFen/BelneFen"));
            Assert.Contains("PACKAGE FOLDER", h.Do("menu BelneFen/Belneza Publisher"));
            var tools = h.Do("menu BelneFen/Belneza Tools");
            Assert.Contains("[3] <Save & verify> (disabled)", tools);
            Assert.Equal("  Belneza Store\n  Belneza Publisher\n* Belneza Tools\n", h.Do("windows").Replace("\r", ""));
        }
    }
}

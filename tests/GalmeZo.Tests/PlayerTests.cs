/*
 * Drives the player's fullscreen mode. The player is opened at start through an environment
 * variable; then the fullscreen button, F11 and Escape switch between the normal window and a
 * fullscreen one with the nav and the search box hidden. FullscreenChanged reports (chromeless,
 * full) pairs, recorded in order to check that each switch fires exactly once. Going back hides
 * the player but keeps the same instance, and switching to another root section removes it.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using GalmeZo.Views;
using Xunit;

namespace GalmeZo.Tests;

public class PlayerTests
{
    [AvaloniaFact]
    public async Task Player_fullscreen_by_button_and_F11_hides_the_chrome_Esc_restores_and_a_root_switch_stops_it()
    {
        TestSite.Use();
        Environment.SetEnvironmentVariable("IXNETIA_PLAY", "30013");
        var window = new MainWindow();
        window.Show();
        try { await window.StartAsync(); }
        finally { Environment.SetEnvironmentVariable("IXNETIA_PLAY", null); }
        var player = window.GetLogicalDescendants().OfType<PlayerView>().Single();
        var changes = new List<(bool, bool)>();
        player.FullscreenChanged += (chromeless, full) => changes.Add((chromeless, full));
        var nav = window.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "社区");
        var search = window.GetLogicalDescendants().OfType<TextBox>().First();
        // Checks both pieces of chrome and the window state together, since fullscreen must hide
        // both and leaving it must bring back the Normal state.
        void Chrome(bool shown)
        {
            Assert.Equal(shown, nav.IsEffectivelyVisible);
            Assert.Equal(shown, search.IsEffectivelyVisible);
            Assert.Equal(shown ? WindowState.Normal : WindowState.FullScreen, window.WindowState);
        }

        await Drive.Click(player, "全屏");
        Chrome(false);
        // In a run the keyboard sits in the embedded page's view once it is clicked.
        window.GetVisualDescendants().OfType<NativeWebView>().Single().Focus();
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Chrome(true);
        window.KeyPress(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
        Chrome(false);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Chrome(true);
        Assert.Equal([(true, true), (false, false), (true, true), (false, false)], changes);

        await Drive.Click(window, "‹ 返回");
        Assert.False(player.IsEffectivelyVisible);
        // Going back keeps this same player alive, so playback can be returned to.
        Assert.Same(player, window.GetLogicalDescendants().OfType<PlayerView>().Single());
        await Drive.Click(window, "社区");
        Assert.Empty(window.GetLogicalDescendants().OfType<PlayerView>());
        window.Close();
    }
}

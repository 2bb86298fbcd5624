/*
 * Drives the overlay settings page's controls, as a person would, and watches the overlay windows
 * among the application's open forms. The settings page reaches the Overlay only through its
 * OverlaySettingsChanged event. The test checks that windows open, move, show a combatant, hide
 * the HP label, clear, and close as the settings change.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FFXIV_ACT_Plugin.Overlays;
using Xunit;

namespace FFXIV_ACT_Plugin.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void OverlayWindowsFollowThePageAndShowTheirCombatant()
        {
            using (var host = new Host())
            {
                var page = new OverlaySettings();
                OverlayConfig config = page.BuildConfig();
                config.MemorySettings = new MemoryScanSettings();
                var overlay = new Overlay();
                overlay.Initialize(host.Plugin, config);
                // Setting changes reach the overlay only through this event, so it is wired before
                // any control is set.
                page.OverlaySettingsChanged += overlay.OnOverlaySettingsChanged;
                // This Set handles only check boxes, and treats anything else as a NumericUpDown.
                void Set(string name, object value)
                {
                    Control control = page.Controls.Find(name, true).First();
                    if (control is CheckBox box) box.Checked = (bool)value;
                    else ((NumericUpDown)control).Value = (int)value;
                }
                // Collects every overlay window among all open forms.
                OverlayUnit[] Windows() => Application.OpenForms.OfType<OverlayUnit>().ToArray();
                try
                {
                    Set("EnableOverlays", true);
                    Set("UseAlternateOverlayHide", true);
                    Set("Show", true);
                    Set("Left", 40);
                    OverlayUnit window = Windows().Single();
                    Assert.Equal("ACT FFXIV Overlay", window.Text);
                    // Left 40 comes from the setting; the top, width and height are the page's
                    // defaults.
                    Assert.Equal(new Rectangle(40, 100, 250, 50), window.Bounds);

                    Label name = window.Controls.Find("NameText", false).OfType<Label>().Single();
                    Label hp = window.Controls.Find("HPText", false).OfType<Label>().Single();
                    overlay.UpdateOverlayData(OverlaySettings.OverlayType.Target, new OverlayData.Combatant { name = "Striking Dummy", current_hp = 400, max_hp = 1000 });
                    // 400 of 1000 is shown as 40.0%, with one decimal, and in yellow.
                    Assert.Equal(("Striking Dummy", "400/1000 (40.0%)", Color.Yellow), (name.Text, hp.Text, hp.ForeColor));

                    Set("HideHP", true);
                    // HideHP hides the label on the same window instead of replacing the window.
                    Assert.Same(window, Windows().Single());
                    Assert.False(hp.Visible);

                    overlay.UpdateOverlayData(OverlaySettings.OverlayType.Target, null);
                    // A null combatant blanks both labels.
                    Assert.Equal(("", ""), (name.Text, hp.Text));

                    Set("Show", false);
                    // Turning off Show closes the window, and turning it back on opens a new one.
                    Assert.Empty(Windows());
                    Set("Show", true);
                    Assert.Single(Windows());
                    Set("EnableOverlays", false);
                    Assert.Empty(Windows());
                }
                finally
                {
                    // This runs in finally, so the overlay windows are closed even when an
                    // assertion above fails.
                    page.OverlaySettingsChanged -= overlay.OnOverlaySettingsChanged;
                    overlay.Uninitialize();
                    page.Dispose();
                }
            }
        }
    }
}

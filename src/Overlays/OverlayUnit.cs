/*
 * Shows one overlay type's combatant name and HP in a borderless, top-most window. Initialize
 * fixes the type and applies the config. UpdateConfig, also reached through LoadOverlay, reads
 * that type's properties from the config and restyles the window, recreating the handle when
 * click-through changes so CreateParams can apply it. UpdateData then fills the labels and colors
 * the HP text by the first band that contains the percent.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin.Overlays
{
    /// <summary>
    /// One overlay window: a borderless, top-most window showing a combatant's name and HP.
    /// </summary>
    public class OverlayUnit : Form
    {
        public const string c_Title = "ACT FFXIV Overlay";

        /// <summary>
        /// These are the Windows extended styles that make a window let mouse input pass through to
        /// what lies beneath it.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;
        /// <summary>
        /// Pixels of this color become see-through while it is the TransparencyKey, so labels drawn
        /// in it would vanish too.
        /// </summary>
        private static readonly Color c_SeeThrough = Color.Magenta;

        private OverlaySettings.OverlayType _type;
        private OverlayProperties _properties;
        private readonly Label _name = new Label { Name = "NameText", Dock = DockStyle.Top, AutoSize = false, ForeColor = Color.White };
        private readonly Label _hp = new Label { Name = "HPText", Dock = DockStyle.Fill, AutoSize = false };
        private bool _clickThrough;

        public void Initialize(FFXIV_ACT_Plugin plugin, OverlayConfig config, OverlaySettings.OverlayType type)
        {
            _type = type;
            Text = c_Title;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Docking is laid out from the last-added control back to the first. The name label
            // therefore takes the top strip and the HP label fills what is left below it.
            Controls.Add(_hp);
            Controls.Add(_name);
            UpdateConfig(config);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Extended styles are read only when the handle is created, which is why
                // UpdateConfig recreates the handle on a change.
                if (_clickThrough)
                {
                    parameters.ExStyle |= WS_EX_TRANSPARENT | WS_EX_LAYERED;
                }
                return parameters;
            }
        }

        public void LoadOverlay(OverlayConfig config)
        {
            UpdateConfig(config);
        }

        /// <summary>Applies this type's position, size, font, opacity, background and flags.</summary>
        public void UpdateConfig(OverlayConfig config)
        {
            // The window keeps the config's own properties object for this type, which UpdateData
            // uses later for the color bands.
            _properties = config.configs[_type];
            Bounds = new Rectangle(_properties.Left, _properties.Top, _properties.Width, _properties.Height);
            if (_properties.font != null)
            {
                Font = _properties.font;
            }
            Opacity = _properties.Opacity / 100.0;
            if (_properties.SolidBackground)
            {
                BackColor = Color.Black;
                // An empty key turns color keying off, so the black background is drawn.
                TransparencyKey = Color.Empty;
            }
            else
            {
                BackColor = c_SeeThrough;
                TransparencyKey = c_SeeThrough;
            }
            // The name takes the upper half; a 50-pixel window gives the name 25 pixels and the HP
            // the rest.
            _name.Height = _properties.Height / 2;
            _name.Visible = !_properties.HideName;
            _hp.Visible = !_properties.HideHP;
            if (_clickThrough != _properties.ClickThrough)
            {
                _clickThrough = _properties.ClickThrough;
                // Before the handle exists, the first creation already picks up the new
                // _clickThrough.
                if (IsHandleCreated)
                {
                    RecreateHandle();
                }
            }
        }

        /// <summary>Shows the combatant's name and HP; null blanks the window.</summary>
        public void UpdateData(OverlayData.Combatant data)
        {
            if (data == null)
            {
                _name.Text = "";
                _hp.Text = "";
                return;
            }
            // A max HP of 0 gives 0% instead of dividing by zero. For example, 12000 of 40000
            // gives 30.0%, shown as "12000/40000 (30.0%)".
            double percent = data.max_hp > 0 ? 100.0 * data.current_hp / data.max_hp : 0;
            _name.Text = data.name;
            _hp.Text = data.current_hp + "/" + data.max_hp + " (" + percent.ToString("0.0") + "%)";
            // Bands are inclusive at both ends and the first match wins. With the defaults,
            // exactly 50% is LimeGreen, 25% is Yellow and 30% is Yellow; a percent in no band, or
            // no band list at all, gives white.
            OverlayColorConfig band = (_properties.Colors ?? Enumerable.Empty<OverlayColorConfig>()).FirstOrDefault(x => x.StartHP <= percent && percent <= x.EndHP);
            _hp.ForeColor = band != null ? band.Color : Color.White;
        }
    }
}

/*
 * Keeps one editable set of overlay properties for each overlay type, and a settings page whose
 * controls show the set chosen in the type list. The constructor seeds every type with defaults,
 * builds the controls and loads the first type. A page change either switches which set is shown,
 * raising nothing, or writes the controls back into the shown set. It then raises
 * OverlaySettingsChanged with a fresh config that BuildConfig copies from all the sets. ChooseFont
 * edits the font directly and then takes the same path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin.Overlays
{
    /// <summary>
    /// The page for OverlayConfig: the overlay switches, and the properties of the overlay type
    /// chosen in its list. Each change raises OverlaySettingsChanged with a new OverlayConfig.
    /// </summary>
    public class OverlaySettings : SettingsPage
    {
        /// <summary>
        /// The enum value doubles as the combo index and as the multiplier for the default Left.
        /// OnSettingsChanged casts SelectedIndex straight to this type, so the item order and the
        /// enum order must match.
        /// </summary>
        public enum OverlayType
        {
            Target,
            TargetOfTarget,
            FocusTarget,
            HoverTarget,
        }

        /// <summary>
        /// Holds the working properties, edited in place by OnSettingsChanged and ChooseFont. They
        /// leave this page only as copies made by BuildConfig.
        /// </summary>
        private readonly Dictionary<OverlayType, OverlayProperties> _properties = new Dictionary<OverlayType, OverlayProperties>();
        /// <summary>
        /// Names the type whose set the controls currently show. It starts as Target, value 0,
        /// which matches the constructor's first LoadProperties.
        /// </summary>
        private OverlayType _current;

        private readonly CheckBox _enableOverlays;
        private readonly CheckBox _useAlternateOverlayHide;
        private readonly ComboBox _type;
        private readonly CheckBox _show;
        private readonly NumericUpDown _left;
        private readonly NumericUpDown _top;
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _height;
        private readonly NumericUpDown _opacity;
        private readonly CheckBox _clickThrough;
        private readonly CheckBox _solidBackground;
        private readonly CheckBox _hideName;
        private readonly CheckBox _hideHP;

        public event EventHandler<OverlayConfig> OverlaySettingsChanged;

        public OverlaySettings()
        {
            foreach (OverlayType type in Enum.GetValues(typeof(OverlayType)))
            {
                // Defaults are placed side by side 260 pixels apart, so a 250-wide window leaves a
                // 10-pixel gap. Left comes out as 100 for Target, 360 for TargetOfTarget, 620 for
                // FocusTarget and 880 for HoverTarget.
                _properties[type] = new OverlayProperties
                {
                    OverlayType = type,
                    Left = 100 + 260 * (int)type,
                    Top = 100,
                    Width = 250,
                    Height = 50,
                    font = new Font(FontFamily.GenericSansSerif, 12),
                    Colors = new List<OverlayColorConfig>
                    {
                        new OverlayColorConfig { StartHP = 50, EndHP = 100, Color = Color.LimeGreen },
                        new OverlayColorConfig { StartHP = 25, EndHP = 50, Color = Color.Yellow },
                        new OverlayColorConfig { StartHP = 0, EndHP = 25, Color = Color.Red },
                    },
                    HideOverlay = true,
                    Opacity = 80,
                };
            }

            _enableOverlays = AddCheckBox("EnableOverlays", "Enable overlays");
            _useAlternateOverlayHide = AddCheckBox("UseAlternateOverlayHide", "Keep overlays shown whatever window is in front");
            // The items are the enum names in value order, so item index n is OverlayType n.
            _type = AddComboBox("OverlayType", "Overlay:", Array.ConvertAll(Enum.GetNames(typeof(OverlayType)), x => (object)x));
            _show = AddCheckBox("Show", "Show this overlay");
            _left = AddNumber("Left", "Left:", -10000, 10000, 0);
            _top = AddNumber("Top", "Top:", -10000, 10000, 0);
            _width = AddNumber("Width", "Width:", 10, 4000, 10);
            _height = AddNumber("Height", "Height:", 10, 4000, 10);
            // The opacity is kept as a percent; OverlayUnit divides it by 100, so 80 becomes 0.8.
            _opacity = AddNumber("Opacity", "Opacity (%):", 1, 100, 100);
            _clickThrough = AddCheckBox("ClickThrough", "Clicks pass through");
            _solidBackground = AddCheckBox("SolidBackground", "Solid background");
            _hideName = AddCheckBox("HideName", "Hide name");
            _hideHP = AddCheckBox("HideHP", "Hide HP");
            var font = new Button { Name = "Font", Text = "Font...", AutoSize = true };
            font.Click += (sender, e) => ChooseFont();
            AddControl(font);

            // Fills the controls from Target's defaults so the page starts out matching
            // _properties.
            LoadProperties();
        }

        private void ChooseFont()
        {
            // The dialog opens on the current type's font. Cancelling leaves the stored font and
            // the config unchanged.
            using (var dialog = new FontDialog { Font = _properties[_current].font })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _properties[_current].font = dialog.Font;
                    // Routes the change through the common handler so listeners get a config with
                    // the new font. That handler also rewrites the other properties from the
                    // controls, which still hold the same values.
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>Shows the chosen type's properties in the controls.</summary>
        private void LoadProperties()
        {
            OverlayProperties properties = _properties[_current];
            Loading = true;
            // The Show box is the inverse of HideOverlay, so the new defaults, which have
            // HideOverlay set, load as unchecked.
            _show.Checked = !properties.HideOverlay;
            _left.Value = properties.Left;
            _top.Value = properties.Top;
            _width.Value = properties.Width;
            _height.Value = properties.Height;
            _opacity.Value = properties.Opacity;
            _clickThrough.Checked = properties.ClickThrough;
            _solidBackground.Checked = properties.SolidBackground;
            _hideName.Checked = properties.HideName;
            _hideHP.Checked = properties.HideHP;
            Loading = false;
        }

        public OverlayConfig BuildConfig()
        {
            var config = new OverlayConfig
            {
                EnableOverlays = _enableOverlays.Checked,
                UseAlternateOverlayHide = _useAlternateOverlayHide.Checked,
            };
            // Every type is copied, not only the shown one, so each event carries the full set.
            foreach (var item in _properties)
            {
                OverlayProperties p = item.Value;
                config.configs[item.Key] = new OverlayProperties
                {
                    OverlayType = p.OverlayType,
                    Left = p.Left,
                    Top = p.Top,
                    Width = p.Width,
                    Height = p.Height,
                    font = p.font,
                    Colors = p.Colors.ToList(),
                    HideOverlay = p.HideOverlay,
                    HideName = p.HideName,
                    HideHP = p.HideHP,
                    ClickThrough = p.ClickThrough,
                    Opacity = p.Opacity,
                    SolidBackground = p.SolidBackground,
                };
            }
            return config;
        }

        protected override void OnSettingsChanged()
        {
            // A changed selection only swaps the shown set. Returning here keeps the old type's
            // values from being written into the new type, and no event is raised.
            if ((OverlayType)_type.SelectedIndex != _current)
            {
                _current = (OverlayType)_type.SelectedIndex;
                LoadProperties();
                return;
            }

            OverlayProperties properties = _properties[_current];
            properties.HideOverlay = !_show.Checked;
            properties.Left = (int)_left.Value;
            properties.Top = (int)_top.Value;
            properties.Width = (int)_width.Value;
            properties.Height = (int)_height.Value;
            properties.Opacity = (int)_opacity.Value;
            properties.ClickThrough = _clickThrough.Checked;
            properties.SolidBackground = _solidBackground.Checked;
            properties.HideName = _hideName.Checked;
            properties.HideHP = _hideHP.Checked;
            // Any other control change first stores all the controls into the current set, then
            // publishes a fresh copy of everything.
            OverlaySettingsChanged?.Invoke(this, BuildConfig());
        }
    }
}

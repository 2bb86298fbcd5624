/*
 * Holds one overlay window's saved layout and look: its type, position and size, font, HP color
 * bands, visibility flags, click-through, opacity and background style.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin
{
    public class OverlayProperties
    {
        public Overlays.OverlaySettings.OverlayType OverlayType;
        public int Left;
        public int Top;
        public int Width;
        public int Height;
        public Font font;
        public List<OverlayColorConfig> Colors;
        public bool HideOverlay;
        public bool HideName;
        public bool HideHP;
        public bool ClickThrough;
        public int Opacity;
        public bool SolidBackground;
    }
}

/*
 * Pairs an HP range, StartHP to EndHP, with a display Color.
 */
using System.Drawing;

namespace FFXIV_ACT_Plugin
{
    public class OverlayColorConfig
    {
        public int StartHP { get; set; }
        public int EndHP { get; set; }
        public Color Color { get; set; }
    }
}

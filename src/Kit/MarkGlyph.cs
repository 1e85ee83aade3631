/*
 * Enum of seventeen named mark symbols, running from Bolt as 0 to Bell as 16.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal enum MarkGlyph { Bolt, Magnifier, ArrowUp, Disk, Plug, Thermo, Usb, Wifi,
                              Display, Info, Gauge, Pie, Chip, Alert, Keys, Scan, Bell }
}

/*
 * Two enums: keyboard sizes and special key outlines.
 */
namespace LanmeLio.InputTester
{
    internal enum BoardSize { Full, Tkl, Laptop }

    enum KeyShape { Normal, IsoEnter, Fn }
}

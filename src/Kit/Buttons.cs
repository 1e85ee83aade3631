/*
 * Two enums: a button's style and a chart's drawing form.
 */
namespace LanmeLio.Kit
{
    internal enum ButtonKind { Primary, Secondary, Link }

    internal enum ChartKind { Line, Bars }
}

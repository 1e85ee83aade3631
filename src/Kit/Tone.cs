/*
 * Status tones; PollingCard shows Good for the 500 Hz class and above, otherwise Info.
 */
namespace LanmeLio.Kit
{
    internal enum Tone { Neutral, Good, Warn, Bad, Info, Idle }
}

namespace LanmeLio.InputTester
{
    /// <summary>One key on the illustrated keyboard: its id, legends, position, size and shape.</summary>
    internal sealed class KeyDef
    {
        public int Id;
        public string Label;
        public string Short;
        public string Name;
        /// <summary>
        /// Position and size are in key units; the card multiplies them by its pixel unit.
        /// </summary>
        public float X;
        public float Y;
        public float W;
        public float H;
        public KeyShape Shape;
    }
}

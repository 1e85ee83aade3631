using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.InputTester
{
    /// <summary>One keyboard board from KeyTable.Build: its keys and its size in key units.</summary>
    internal sealed class KeyLayout
    {
        private readonly HashSet<int> ids;

        public KeyLayout(BoardSize size, bool iso, string title, float width, float height, List<KeyDef> keys)
        {
            Size = size;
            Iso = iso;
            Title = title;
            Width = width;
            Height = height;
            Keys = keys;
            // The Fn key never reaches Windows, so no tester can see it.
            Testable = keys.Where(k => k.Shape != KeyShape.Fn).ToList();
            ids = new HashSet<int>(keys.Select(k => k.Id));
        }

        public BoardSize Size { get; private set; }
        public bool Iso { get; private set; }
        /// <summary>For example "Full-size ANSI".</summary>
        public string Title { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public List<KeyDef> Keys { get; private set; }
        public List<KeyDef> Testable { get; private set; }
        public int TestableCount { get { return Testable.Count; } }

        public bool Contains(int id) { return ids.Contains(id); }
    }
}

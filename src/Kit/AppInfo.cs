namespace LanmeLio.Kit
{
    /// <summary>The program's name, its id on the site and its version.</summary>
    internal static class AppInfo
    {
        public static string Name { get; private set; }
        public static string Id { get; private set; }
        public static string Version { get; private set; }

        public static void Init(string name, string id, string version)
        {
            Name = name;
            Id = id;
            Version = version;
        }
    }
}

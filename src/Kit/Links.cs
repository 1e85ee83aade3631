using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        /// <summary>Opens url in the default browser; where that fails, shows the address.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
                MessageBox.Show(owner, "Open this address in your browser:\n\n" + url, AppInfo.Name);
            }
        }
    }

    /// <summary>Addresses on the site. Each carries the app's id and version; only Machine adds
    /// anything about the PC, and only its maker and model.</summary>
    internal static class SiteLinks
    {
        public const string Host = "lanmelio.com";
        public const string Site = "https://" + Host;

        public static string Go(string page, string query)
        {
            string own = P("app", AppInfo.Id) + "&" + P("v", AppInfo.Version);
            return Site + "/" + page + "?" + (string.IsNullOrEmpty(query) ? own : query + "&" + own);
        }

        /// <summary>One escaped key=value pair.</summary>
        public static string P(string key, string value)
        {
            return Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? "");
        }

        /// <summary>The maker and the model, each only where known.</summary>
        public static string Machine(MachineInfo m)
        {
            string maker = m == null ? "" : m.Maker, model = m == null ? "" : m.FriendlyModel;
            string q = string.IsNullOrEmpty(maker) ? "" : P("maker", maker);
            if (!string.IsNullOrEmpty(model)) q += (q.Length > 0 ? "&" : "") + P("model", model);
            return q;
        }
    }
}

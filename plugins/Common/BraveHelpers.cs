using System.Runtime.InteropServices;
using System.Text;

namespace Plugins.Common
{
    public static class BraveHelpers
    {
        public static bool IsBraveProcess(string processName) =>
            string.Equals(processName, "brave", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The window's title as the OS gives it, or null when it has none.
        /// </summary>
        public static string ReadWindowTitle(IntPtr windowHandle)
        {
            var length = GetWindowTextLength(windowHandle);
            if (length == 0)
                return null;
            var title = new StringBuilder(length + 1);
            return GetWindowText(windowHandle, title, title.Capacity) > 0 ? title.ToString() : null;
        }

        /// <summary>
        /// The address-bar text as a web address: the scheme may be left out, as the address bar
        /// shows it; text that is no address gives null.
        /// </summary>
        public static Uri ParseDocumentUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            if (text.Contains(' '))
                return null;
            if (!text.Contains("://"))
                text = "http://" + text;
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !uri.Host.Contains('.'))
                return null;
            return uri;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    }
}

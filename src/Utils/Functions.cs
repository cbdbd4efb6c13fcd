using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace RemoteSysManager.Utils
{
    /// <summary>
    /// Helpers shared by the windows and the command classes.
    /// </summary>
    public static class Functions
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Places window in the middle of parent. Nothing moves when there is no loaded parent, or
        /// when the window is its own parent (the main window at start).
        /// </summary>
        public static void CenterWindowOnParent(Window window, Window parent)
        {
            if (parent == null || parent == window || !parent.IsLoaded)
            {
                return;
            }

            window.Left = parent.Left + (parent.ActualWidth - window.ActualWidth) / 2;
            window.Top = parent.Top + (parent.ActualHeight - window.ActualHeight) / 2;
        }

        public static bool IsRunningAsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// True for an IP address outside the private, loopback and link-local ranges. A host name
        /// is not an address, so it gives false.
        /// </summary>
        public static bool IsPublicIPAddress(string address)
        {
            if (!IPAddress.TryParse(address, out IPAddress? ip))
            {
                return false;
            }

            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }

            if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal)
            {
                return false;
            }

            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return true;
            }

            // 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16 and the 169.254.0.0/16 link-local range.
            byte[] bytes = ip.GetAddressBytes();
            return !(bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 169 && bytes[1] == 254));
        }

        /// <summary>
        /// True when the licensing service answers at all, whatever the status code.
        /// </summary>
        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(LicenseManager._licenseCheckUrl))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the vendor's service for the latest release date, a JSON object such as
        /// {"release_date": "2024-09-01"}, and tells whether it is after applicationReleaseDate.
        /// False when the service cannot be asked or its answer cannot be read.
        /// </summary>
        public static async Task<bool> UpdateAvailable(DateTime applicationReleaseDate)
        {
            try
            {
                string response = await _httpClient.GetStringAsync(LicenseManager._licenseCheckUrl + "latest-release");
                DateTime latestRelease = DateTime.Parse((string)JObject.Parse(response)["release_date"]!, CultureInfo.InvariantCulture);
                return latestRelease > applicationReleaseDate;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

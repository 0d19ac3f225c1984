using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Drarivio.Yardim.Customer
{
    /// <summary>Müşterinin internete çıktığı adresi öğrenir.</summary>
    internal static class PublicIp
    {
        public static async Task<string> ReadAsync()
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            string text = (await http.GetStringAsync(ConfigurationManager.AppSettings["PublicIpUrl"])).Trim();
            return IPAddress.TryParse(text, out _) ? "Dış IP: " + text : "Dış IP okunamadı.";
        }
    }
}

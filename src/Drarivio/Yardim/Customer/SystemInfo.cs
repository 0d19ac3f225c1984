/*
 * Builds a short plain-text report with two sections. The Windows section comes from the
 * registry's CurrentVersion values; the session section gives the user name, machine name and time
 * since boot. WindowsLine and Uptime each catch their own errors and return Okunamadı, so one
 * unreadable part does not stop the report.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Destek talebi için Windows sürümünü ve oturum bilgilerini metin olarak
    /// toplar; müşteri hangi Windows'u kullandığını kendisi yazmak zorunda kalmasın.
    /// </summary>
    internal static class SystemInfo
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        public static string Read()
        {
            var text = new StringBuilder();
            text.AppendLine("Windows");
            text.AppendLine(WindowsLine());
            text.AppendLine();
            text.AppendLine("Oturum");
            text.AppendLine("Kullanıcı: " + Environment.UserName);
            text.AppendLine("Bilgisayar: " + Environment.MachineName);
            text.AppendLine("Açık kalma: " + Uptime());
            // TrimEnd drops the newline that AppendLine left after the last line.
            return text.ToString().TrimEnd();
        }

        private static string WindowsLine()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                if (key == null) return "Okunamadı.";

                // A missing or non-string CurrentBuild becomes empty, which leaves the build part
                // out of the line.
                var build = key.GetValue("CurrentBuild") as string ?? "";
                var product = WindowsProduct(key.GetValue("ProductName") as string ?? "Windows", build);
                var display = key.GetValue("DisplayVersion") as string;
                // DisplayVersion is preferred, and ReleaseId is used only when it is blank.
                if (string.IsNullOrWhiteSpace(display)) display = key.GetValue("ReleaseId") as string ?? "";
                var patch = key.GetValue("UBR");
                // Example: ProductName Windows 10 Pro, CurrentBuild 22631, DisplayVersion 23H2 and
                // UBR 3007 give Windows 11 Pro 23H2 (derleme 22631.3007).
                var full = build.Length == 0 ? "" : (patch == null ? build : build + "." + patch);

                var line = product;
                if (!string.IsNullOrWhiteSpace(display)) line += " " + display;
                if (full.Length > 0) line += " (derleme " + full + ")";
                return line;
            }
            catch
            {
                return "Okunamadı.";
            }
        }

        /// <summary>
        /// CurrentBuild 22000 ve üstü Windows 11'dir, ama ProductName yeni
        /// kurulumlarda da "Windows 10 ..." kalıyor; bu durumda adı düzeltir.
        /// </summary>
        private static string WindowsProduct(string product, string build)
        {
            // A build that is not a number, or is below 22000, keeps the name unchanged. Only the
            // first occurrence of Windows 10 is replaced.
            if (!int.TryParse(build, out var number) || number < 22000) return product;

            int i = product.IndexOf("Windows 10", StringComparison.Ordinal);
            if (i < 0) return product;
            return product.Substring(0, i) + "Windows 11" + product.Substring(i + "Windows 10".Length);
        }

        private static string Uptime()
        {
            try
            {
                // GetTickCount64 gives milliseconds since boot. 90,061,000 ms (1 day, 1 h, 1 min)
                // shows as 1 gün 1 saat; 3,900,000 ms shows as 1 saat 5 dk; anything under an hour
                // shows minutes only.
                var span = TimeSpan.FromMilliseconds(GetTickCount64());
                if (span.TotalDays >= 1)
                    return ((int)span.TotalDays) + " gün " + span.Hours + " saat";
                if (span.TotalHours >= 1)
                    return ((int)span.TotalHours) + " saat " + span.Minutes + " dk";
                return Math.Max(0, (int)span.TotalMinutes) + " dk";
            }
            catch
            {
                return "Okunamadı.";
            }
        }
    }
}

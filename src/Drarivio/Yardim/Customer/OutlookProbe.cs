using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Teknisyen için Outlook kurulumunu, profilleri ve veri dosyalarını
    /// metin olarak toplar.
    /// </summary>
    internal static class OutlookProbe
    {
        public static string Read()
        {
            var text = new StringBuilder();
            text.AppendLine("Outlook");
            using (var app = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\OUTLOOK.EXE"))
            {
                var path = app?.GetValue("") as string;
                if (string.IsNullOrWhiteSpace(path))
                    text.AppendLine("Outlook kurulu bulunamadı.");
                else
                {
                    text.AppendLine("Yol: " + path);
                    var version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
                    text.AppendLine("Sürüm: " + (string.IsNullOrWhiteSpace(version) ? "okunamadı" : version));
                }
            }

            text.AppendLine();
            text.AppendLine("Profiller");
            using (var profiles = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles"))
            {
                var names = profiles?.GetSubKeyNames() ?? Array.Empty<string>();
                if (names.Length == 0) text.AppendLine("Profil yok.");
                foreach (var name in names) text.AppendLine(name);
            }

            text.AppendLine();
            text.AppendLine("Veri dosyaları");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");
            int count = 0;
            if (Directory.Exists(folder))
            {
                foreach (var file in new DirectoryInfo(folder).GetFiles())
                {
                    var ext = file.Extension.ToLowerInvariant();
                    if (ext != ".pst" && ext != ".ost") continue;
                    text.AppendLine(file.Name + "  " + (file.Length / (1024.0 * 1024.0)).ToString("0.0") + " MB");
                    count++;
                }
            }
            if (count == 0) text.AppendLine("Veri dosyası bulunamadı.");
            return text.ToString().TrimEnd();
        }
    }
}

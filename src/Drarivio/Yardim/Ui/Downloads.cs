using System;
using System.Diagnostics;
using System.IO;

namespace Drarivio.Yardim.Ui
{
    /// <summary>Kullanıcının İndirilenler klasörü.</summary>
    internal static class Downloads
    {
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>Dosyayı Gezgin'de seçili gösterir; Gezgin açılamazsa bir şey yapmaz.</summary>
        public static void Reveal(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false })?.Dispose();
            }
            catch (Exception) { }
        }
    }
}

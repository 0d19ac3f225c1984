/*
 * Checks a version file on the update server against the local version 1.0.75. When the server's
 * version is newer, it downloads the new executable into the temp folder and hands the install
 * either to SelfHost or to a hidden PowerShell script, then closes the form. ApplyAsync is the
 * single entry point: IsNewer and Parts compare dotted version numbers, Quote escapes paths for
 * the script, and QueueExit lets the form close. The Result tells the caller whether to keep
 * running (Current, Failed) or to expect the window to close (Started).
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Destek uygulamasını kendi kendine günceller. Yayın sunucusundaki sürüm
    /// numarası daha yeniyse, yeni dosyayı indirip açar ve kendisini sonlandırır.
    /// </summary>
    internal static class SelfUpdate
    {
        /// <summary>
        /// The fixed name means each update run overwrites the previous download in the temp
        /// folder.
        /// </summary>
        public const string UpdateExeName = "Drarivio-Destek-update.exe";

        public enum Result
        {
            /// <summary>Sunucudaki sürüm daha yeni değil.</summary>
            Current = 0,
            /// <summary>Yeni sürüm indirildi ve açılıyor; uygulama kapanmalı.</summary>
            Started = 1,
            /// <summary>Sürüm alınamadı ya da indirme olmadı; normal akışa dön.</summary>
            Failed = 2
        }

        /// <summary>
        /// Güncelleme betiğinde exe'nin kullanımda olup olmadığını ve yerine
        /// yenisinin yazılıp yazılmadığını denetleyen PowerShell işlevleri.
        /// </summary>
        internal const string ExeBusyFunction =
            "function Test-ExeBusy([string]$path) {\r\n" +
            "  $full = [IO.Path]::GetFullPath($path)\r\n" +
            "  try {\r\n" +
            "    foreach ($p in @(Get-CimInstance Win32_Process)) {\r\n" +
            "      if ($p.ExecutablePath -and ($p.ExecutablePath -ieq $full)) { return $true }\r\n" +
            "    }\r\n" +
            "  } catch {}\r\n" +
            "  try {\r\n" +
            "    $fs = New-Object System.IO.FileStream($full, 'Open', 'Read', 'None')\r\n" +
            "    $fs.Dispose()\r\n" +
            "    return $false\r\n" +
            "  } catch {\r\n" +
            "    return $true\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "function Test-ExeReplaced([string]$path) {\r\n" +
            "  try {\r\n" +
            "    $b = [IO.File]::ReadAllBytes($path)\r\n" +
            "    return ($b.Length -ge 200000 -and $b[0] -eq 77 -and $b[1] -eq 90)\r\n" +
            "  } catch {\r\n" +
            "    return $false\r\n" +
            "  }\r\n" +
            "}\r\n";

        /// <summary>
        /// status receives progress text for the user; allowExit is called through QueueExit just
        /// before the form is closed. Any exception anywhere in the body ends in Failed.
        /// </summary>
        public static async Task<Result> ApplyAsync(Form form, Action<string> status, Action allowExit)
        {
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing any that are already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                // File names are appended to this base directly, so a configured UpdateBase must
                // end with a slash. Without the setting, a built-in default base is used.
                string updateBase = ConfigurationManager.AppSettings["UpdateBase"] ?? "https://updates.example/downloads/";
                // An 8 second limit; a slower or failed response throws, and the outer catch
                // returns Failed.
                var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                string remote;
                try
                {
                    // The ticks value makes every request URL distinct. Whitespace and any U+FEFF
                    // byte order mark are trimmed, so a version file saved with a BOM still
                    // parses.
                    remote = (await http.GetStringAsync(
                        updateBase + "drarivio-destek.version?t=" + DateTime.UtcNow.Ticks))
                        .Trim().Trim('\uFEFF');
                }
                finally { http.Dispose(); }

                if (!IsNewer(remote, "1.0.75"))
                    return Result.Current;

                status("Yeni sürüm indiriliyor…");

                // The whole executable is fetched here, so it gets a 90 second limit instead of
                // the 8 seconds used for the version string.
                http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
                byte[] bytes;
                try
                {
                    bytes = await http.GetByteArrayAsync(
                        updateBase + "drarivio-destek.exe?t=" + DateTime.UtcNow.Ticks);
                }
                finally { http.Dispose(); }

                // Geçerli bir Windows dosyası değilse kurmaya çalışma; kurulu
                // sürüme devam etmek, yarım dosyayla uygulamayı bozmaktan iyi.
                if (bytes.Length < 200000 || bytes[0] != 0x4D || bytes[1] != 0x5A)
                    return Result.Failed;

                string tmp = Path.Combine(Path.GetTempPath(), UpdateExeName);
                File.WriteAllBytes(tmp, bytes);

                // When SelfHost reports "on", the temp path is passed to SelfHost and the
                // PowerShell route below is not used.
                if (SelfHost.State() == "on")
                {
                    SelfHost.WriteUpdateRequest(tmp);

                    SelfHost.PrepareRelaunch();

                    status("Yeni sürüm kuruluyor…");
                    QueueExit(form, allowExit);
                    return Result.Started;
                }

                // PrepareRelaunch is called on both routes before the process exits.
                SelfHost.PrepareRelaunch();

                string script = Path.Combine(Path.GetTempPath(), "drarivio-destek-update.ps1");
                // The running executable's own path is the copy target.
                string me = Application.ExecutablePath;

                var ps = new StringBuilder();
                // Both paths are embedded as single-quoted PowerShell literals through Quote, so
                // spaces or apostrophes in them do not break the script.
                ps.Append("$src = ").Append(Quote(tmp)).Append("\r\n");
                ps.Append("$dst = ").Append(Quote(me)).Append("\r\n");
                ps.Append(ExeBusyFunction);
                // Up to 40 rounds with 500 ms waits, about 20 seconds in all, for this process to
                // exit and release its file. A round skips the copy while the target is still
                // running or locked.
                ps.Append("for ($i = 0; $i -lt 40; $i++) {\r\n");
                ps.Append("  if (Test-ExeBusy $dst) { Start-Sleep -Milliseconds 500; continue }\r\n");
                ps.Append("  try {\r\n");
                ps.Append("    Copy-Item -LiteralPath $src -Destination $dst -Force -ErrorAction Stop\r\n");
                // Test-ExeReplaced repeats the size and header check used on the download, so a
                // partial copy throws into the catch and the loop retries.
                ps.Append("    if (-not (Test-ExeReplaced $dst)) { throw 'exe not replaced' }\r\n");
                // After a verified copy, focus.req containing 1 is written under ProgramData, the
                // new exe is started, and the temp exe and this script are deleted. If all 40
                // rounds fail, nothing is started and both temp files remain.
                ps.Append("    $focusDir = Join-Path $env:ProgramData 'DrarivioYardim'\r\n");
                ps.Append("    New-Item -ItemType Directory -Force -Path $focusDir | Out-Null\r\n");
                ps.Append("    Set-Content -LiteralPath (Join-Path $focusDir 'focus.req') -Value '1' -Encoding ascii\r\n");
                ps.Append("    Start-Process -FilePath $dst\r\n");
                ps.Append("    Remove-Item -LiteralPath $src -Force -ErrorAction SilentlyContinue\r\n");
                ps.Append("    Remove-Item -LiteralPath ").Append(Quote(script)).Append(" -Force -ErrorAction SilentlyContinue\r\n");
                ps.Append("    exit 0\r\n");
                ps.Append("  } catch {\r\n");
                ps.Append("    Start-Sleep -Milliseconds 500\r\n");
                ps.Append("  }\r\n");
                ps.Append("}\r\n");

                // Saved as UTF-8 with a BOM, because Windows PowerShell reads files without one in
                // the legacy code page, which would garble non-ASCII characters in the paths.
                File.WriteAllText(script, ps.ToString(), new UTF8Encoding(true));

                // The script is started hidden and is not awaited, so it keeps running after this
                // process exits.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + script + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });

                status("Yeni sürüm açılıyor…");
                QueueExit(form, allowExit);
                return Result.Started;
            }
            catch
            {
                return Result.Failed;
            }
        }

        /// <summary>
        /// Kapanmaya izin verir ve formu UI iş parçacığında kapatır.
        /// </summary>
        private static void QueueExit(Form form, Action allowExit)
        {
            allowExit();
            // BeginInvoke only queues the close, so ApplyAsync can return Started before the form
            // actually closes. This needs the form's window handle to exist. allowExit runs once
            // now and again on the UI thread right before Close.
            form.BeginInvoke((Action)(() =>
            {
                allowExit();
                form.Close();
            }));
        }

        private static bool IsNewer(string remote, string local)
        {
            int[] a = Parts(remote);
            int[] b = Parts(local);
            // An unparsable remote value yields no parts and is never treated as newer.
            if (a.Length == 0) return false;

            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length ? a[i] : 0;
                int y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static int[] Parts(string text)
        {
            // Null becomes an empty string. Any part that is not an integer, as in an empty string
            // or the empty middle part of 1..2, makes the whole result empty.
            string[] raw = (text ?? "").Trim().Split('.');
            int[] value = new int[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                if (!int.TryParse(raw[i], out value[i])) return Array.Empty<int>();
            }
            return value;
        }

        private static string Quote(string text)
        {
            // Doubles single quotes for a PowerShell single-quoted literal: a'b becomes 'a''b'.
            return "'" + text.Replace("'", "''") + "'";
        }
    }
}

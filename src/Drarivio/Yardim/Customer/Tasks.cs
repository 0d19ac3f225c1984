/*
 * Lists programs that have a visible top-level window, and closes them by process id. List walks
 * every top-level window through EnumWindows and keeps one row per process, using the title of its
 * first qualifying window. A process is marked not responding when any of its windows fails a
 * short ping. Close kills a process only when its id and name still match and neither is
 * protected; it returns null on success or a Turkish message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Müşterinin açık programlarını listeler ve kapatır. Listeye yalnız görünür
    /// üst düzey penceresi olan süreçler girer; sistem süreçleri korunur.
    /// </summary>
    internal static class Tasks
    {
        public static object[] List()
        {
            // Keyed by pid, so a process with several windows gives a single row.
            var rows = new Dictionary<int, Item>();
            int self = Process.GetCurrentProcess().Id;

            EnumWindows(delegate (IntPtr hwnd, IntPtr dummy)
            {
                // Enumeration does not stop at 60 processes; later windows just return at once,
                // and returning true keeps EnumWindows going.
                if (rows.Count >= 60) return true;
                if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != IntPtr.Zero) return true;

                // Araç şeridi/geçici pencereler kullanıcının kapatmak istediği şey değil.
                if ((GetWindowLong(hwnd, GwlExStyle) & WsExToolWindow) != 0) return true;

                var title = new StringBuilder(96);
                // Windows with no title are skipped. The 96-character buffer reads at most 95
                // characters, which are later cut to 80.
                if (GetWindowText(hwnd, title, title.Capacity) <= 0) return true;

                uint owner;
                GetWindowThreadProcessId(hwnd, out owner);
                int pid = (int)owner;
                // Process ids of 4 or below, and this program itself, never appear in the list.
                if (pid <= 4 || pid == self) return true;

                // Sürecin herhangi bir penceresi yanıt vermiyorsa süreç yanıt
                // vermiyor sayılır.
                bool answers = Answers(hwnd);
                if (rows.TryGetValue(pid, out var seen))
                {
                    // Item is a class, so changing seen updates the row stored in the dictionary.
                    if (!answers) seen.Responding = false;
                    return true;
                }

                string name;
                // If the process has exited or cannot be opened, this window is skipped.
                try { using var p = Process.GetProcessById(pid); name = p.ProcessName ?? ""; }
                catch (Exception) { return true; }
                if (name.Length == 0 || Protected.Contains(name)) return true;

                var shown = title.ToString();
                if (shown.Length > 80) shown = shown.Substring(0, 80);
                rows[pid] = new Item { Pid = pid, Name = name, Title = shown, Responding = answers };
                return true;
            }, IntPtr.Zero);

            // Rows are copied into anonymous objects with lowercase member names; their order
            // follows the dictionary's enumeration.
            var result = new object[rows.Count];
            int count = 0;
            foreach (var row in rows.Values)
                result[count++] = new
                {
                    pid = row.Pid,
                    name = row.Name,
                    title = row.Title,
                    responding = row.Responding
                };
            return result;
        }

        public static string? Close(int pid, string name)
        {
            // The limits used by List are checked again here, because pid and name come from the
            // caller.
            if (pid <= 4 || string.IsNullOrWhiteSpace(name)) return "Bu program kapatılamaz.";
            if (Protected.Contains(name)) return "Bu program kapatılamaz.";
            if (pid == Process.GetCurrentProcess().Id) return "Destek programı buradan kapatılmaz.";

            try
            {
                using var process = Process.GetProcessById(pid);
                // A name mismatch means the pid now belongs to a different program, so that
                // program is left running.
                if (!string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                    return "Program bulunamadı.";
                // A process that exists but cannot be killed, for example because access is
                // denied, falls to the general catch.
                process.Kill();
                return null;
            }
            catch (ArgumentException) { return "Program zaten kapalı."; }
            catch (Exception) { return "Kapatılamadı. Yönetici olarak çalışıyor olabilir."; }
        }

        // Zaman aşımı kısa tutulur; yanıt veren pencere için bildirim anında döner.
        private static bool Answers(IntPtr handle)
        {
            // WM_NULL asks the window to do nothing. With SMTO_ABORTIFHUNG, a window that Windows
            // already considers hung fails at once; otherwise the call waits at most 80 ms, and a
            // zero return means no reply.
            return SendMessageTimeout(handle, WmNull, IntPtr.Zero, IntPtr.Zero,
                SmtoAbortIfHung, 80, out var result) != IntPtr.Zero;
        }

        private sealed class Item
        {
            public int Pid;
            public string Name = "";
            public string Title = "";
            /// <summary>
            /// After creation, this value only ever changes from true to false, never back.
            /// </summary>
            public bool Responding = true;
        }

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// These are the Win32 values for WM_NULL, SMTO_ABORTIFHUNG, GWL_EXSTYLE, WS_EX_TOOLWINDOW
        /// and GW_OWNER.
        /// </summary>
        private const uint WmNull = 0x0000;
        private const uint SmtoAbortIfHung = 0x0002;
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;
        private const uint GwOwner = 4;

        /// <summary>
        /// Names are compared case-insensitively against Process.ProcessName values, which have no
        /// .exe extension.
        /// </summary>
        private static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services",
            "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost", "sihost"
        };

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hwnd, uint command);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out IntPtr result);
    }
}

// Stand-in for the technician's console, not part of the product: prints what the customer
// sends and turns typed lines into messages to the customer.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Drarivio.Yardim.Server
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var folder = Path.Combine(Path.GetTempPath(), "drarivio-server-files");
            using var server = new StandInServer(port, folder) { Log = line => Console.WriteLine(line) };
            server.Start();
            Console.WriteLine("Destek sunucusu (yerine geçen) http://localhost:" + port + " - müşteri dosyaları: " + folder);
            Console.WriteLine("Komutlar: <type> [json] | send <dosya> | version <sürüm> | exe <dosya>");
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                int space = line.IndexOf(' ');
                var word = space < 0 ? line : line.Substring(0, space);
                var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                try
                {
                    if (word == "send") server.SendFileAsync(rest).Wait();
                    else if (word == "version") server.Version = rest;
                    else if (word == "exe") server.Exe = rest;
                    else server.SendJsonAsync(word, rest).Wait();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Olmadı: " + (ex.InnerException ?? ex).Message);
                }
            }
            return 0;
        }
    }
}

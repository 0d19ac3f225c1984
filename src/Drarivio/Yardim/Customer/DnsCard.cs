using System.Collections.Generic;

namespace Drarivio.Yardim.Customer
{
    /// <summary>Ağ Araçları sayfasında bir bağdaştırıcının kartı.</summary>
    sealed class DnsCard
    {
        public string Name = "";
        public string Label = "";
        public int Rank;
        public List<string> Servers = new List<string>();
    }

    /// <summary>Önbellek temizleme komutunun sonucu.</summary>
    sealed class CacheResult
    {
        public CacheResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }
}

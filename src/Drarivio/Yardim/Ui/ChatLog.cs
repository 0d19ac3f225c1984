using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Drarivio.Yardim.Ui
{
    /// <summary>Sohbet kutusunu temizler ya da metin dosyasına kaydeder.</summary>
    internal static class ChatLog
    {
        public static void Clear(TextBoxBase chat)
        {
            chat.Clear();
        }

        public static void Save(IWin32Window owner, TextBoxBase chat)
        {
            using SaveFileDialog save = new()
            {
                Title = "Sohbeti kaydet",
                Filter = "Metin dosyası (*.txt)|*.txt",
                DefaultExt = "txt",
                FileName = "sohbet.txt"
            };
            if (save.ShowDialog(owner) == DialogResult.OK)
            {
                File.WriteAllText(save.FileName, chat.Text, new UTF8Encoding(true));
            }
        }
    }
}

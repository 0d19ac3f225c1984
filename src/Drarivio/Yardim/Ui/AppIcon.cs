using System.Drawing;
using System.IO;
using System.Reflection;

namespace Drarivio.Yardim.Ui
{
    /// <summary>Pencere ve tepsi simgesi.</summary>
    internal static class AppIcon
    {
        /// <summary>logo.png kaynağından çizilen simge; kaynak yoksa sistemin uygulama simgesi.</summary>
        public static Icon FromLogo(Assembly assembly)
        {
            using Stream? stream = assembly.GetManifestResourceStream("logo.png");
            if (stream == null)
            {
                return SystemIcons.Application;
            }
            using Image logo = Image.FromStream(stream);
            using Bitmap square = new(32, 32);
            using (Graphics graphics = Graphics.FromImage(square))
            {
                float scale = System.Math.Min(32f / logo.Width, 32f / logo.Height);
                float width = logo.Width * scale;
                float height = logo.Height * scale;
                graphics.DrawImage(logo, (32 - width) / 2, (32 - height) / 2, width, height);
            }
            return Icon.FromHandle(square.GetHicon());
        }
    }
}

using System;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Sunucudan gelen iletileri formun dağıtıcısına iletir; Stop'tan sonra
    /// kapanan forma hiçbir şey ulaşmaz.
    /// </summary>
    internal static class InputBroker
    {
        private static volatile Action<string>? handler;

        public static void Start(Action<string> target) => handler = target;

        public static void Stop() => handler = null;

        public static void Deliver(string text) => handler?.Invoke(text);
    }
}

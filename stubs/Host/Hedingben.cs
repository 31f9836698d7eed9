// Stand-in for the host framework's FundamentalLib: the host shows one status line per key.
using System;
using System.Collections.Generic;

namespace FundamentalLib
{
    public static class Hedingben
    {
        private static readonly Dictionary<string, string> lastText = new Dictionary<string, string>();

        public static void ToastText(string text, string key)
        {
            lock (lastText)
            {
                if (lastText.TryGetValue(key, out string last) && last == text)
                    return;
                lastText[key] = text;
                Console.WriteLine($"[{key}] {text}");
            }
        }
    }
}

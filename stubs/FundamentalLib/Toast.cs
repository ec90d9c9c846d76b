// Stand-in for the maker's UI toast helpers FundamentalLib.Zalsazo / FundamentalLib.Hedingben (not available).
// There is no screen: a toast replaces the one shown under the same key and is written to the console.
using System;
using System.Collections.Concurrent;

namespace FundamentalLib
{
    public static class Zalsazo
    {
        public static readonly ConcurrentDictionary<string, string> Shown = new ConcurrentDictionary<string, string>();

        public static void ToastText(string text, string key)
        {
            if (Shown.TryGetValue(key, out var old) && old == text) return;
            Shown[key] = text;
            Console.WriteLine($"[toast {key}] {text}");
        }
    }

    public static class Hedingben
    {
        public static void ToastText(string text, string key) => Zalsazo.ToastText(text, key);
    }
}

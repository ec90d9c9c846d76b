// Stand-in for FundamentalLib.DLog, the maker's categorized logger (not available).
// Appends each line to logs/<category>.log under the working directory; cheap and thread-safe.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace FundamentalLib
{
    public static class DLog
    {
        private static readonly ConcurrentDictionary<string, StreamWriter> Writers = new ConcurrentDictionary<string, StreamWriter>();

        public static void Log(string message, string category = null)
        {
            var writer = Writers.GetOrAdd(category ?? "default", c =>
            {
                Directory.CreateDirectory("logs");
                var name = string.Join("_", c.Split(Path.GetInvalidFileNameChars()));
                return new StreamWriter(new FileStream(Path.Combine("logs", name + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            });
            lock (writer) writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
        }
    }
}

// Stand-in for MelonLoader's MelonLogger (the mod loader is not available here): lines go to the
// console and, for tests, to MelonLogger.Lines.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>Stand-in only: every line written, as printed.</summary>
        public static readonly List<string> Lines = new List<string>();

        internal static void Write(string line)
        {
            lock (Lines)
                Lines.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>A logger tagged with its owner's name.</summary>
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string txt) => Write($"[{_name}] {txt}");
            public void Warning(string txt) => Write($"[{_name}] [Warning] {txt}");
            public void Error(string txt) => Write($"[{_name}] [Error] {txt}");
        }
    }
}

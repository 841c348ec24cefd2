// Stand-in log sink: every line the game's logging (Debug.Log*, BepInEx loggers) prints lands
// here, so the host can print it and tests can read it.
using System;
using System.Collections.Generic;

namespace StandIn
{
    public static class Log
    {
        static Log() { World.OnReset += () => Lines.Clear(); }

        public static List<string> Lines { get; } = new List<string>();
        public static event Action<string> OnLine;

        public static void Write(string line)
        {
            Lines.Add(line);
            OnLine?.Invoke(line);
        }
    }
}

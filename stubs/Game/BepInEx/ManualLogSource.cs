// Stand-in for BepInEx's log source: each call writes "[Level  :Source] message" to StandIn.Log.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to StandIn.Log, where BepInEx raises LogEvent to listeners.
        /// </summary>
        private void Write(string level, object data) => StandIn.Log.Write($"[{level,-7}:{SourceName}] {data}");

        public void LogFatal(object data) => Write("Fatal", data);
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

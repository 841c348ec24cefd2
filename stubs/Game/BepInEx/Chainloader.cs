// Stand-in for BepInEx's Chainloader: loads a plug-in type on request (no folder scan): reads
// [BepInPlugin], records its PluginInfo, and adds it to a DontDestroyOnLoad GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        internal static PluginInfo loading;

        static Chainloader() => StandIn.World.OnReset += PluginInfos.Clear;

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = BepInPlugin.Of(pluginType);
            if (PluginInfos.TryGetValue(meta.GUID, out var existing) && existing.Instance != null) return existing.Instance;
            var info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            var go = new GameObject(meta.Name);
            Object.DontDestroyOnLoad(go);
            loading = info;
            try { go.AddComponent(pluginType); }
            finally { loading = null; }
            return info.Instance;
        }

        /// <summary>Destroys every loaded plug-in now (OnDestroy runs) and forgets them.</summary>
        public static void UnloadAll()
        {
            foreach (var info in PluginInfos.Values.ToList())
                if (info.Instance != null) StandIn.World.DestroyNow(info.Instance.gameObject);
            PluginInfos.Clear();
        }
    }
}

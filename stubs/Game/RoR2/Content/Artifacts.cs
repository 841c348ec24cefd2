// Stand-in for the game's artifacts (ArtifactDef, ArtifactCatalog, RunArtifactManager): a catalog
// of definitions and, per run, the set of enabled ones; switching one raises the global events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ArtifactDef : ScriptableObject
    {
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public string cachedName;
        public string nameToken;
        public string descriptionToken;
        public Sprite smallIconSelectedSprite;
        public Sprite smallIconDeselectedSprite;
    }

    public static class ArtifactCatalog
    {
        internal static readonly List<ArtifactDef> defs = new List<ArtifactDef>();
        static ArtifactCatalog() => StandIn.Content.Init();

        public static int artifactCount => defs.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        public static ArtifactDef FindArtifactDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);

        internal static void Add(ArtifactDef def)
        {
            def.artifactIndex = (ArtifactIndex)defs.Count;
            defs.Add(def);
        }
    }

    /// <summary>Lives on the run's object; created with the run (or on first use while a run exists).</summary>
    public class RunArtifactManager : NetworkBehaviour
    {
        private static RunArtifactManager _instance;
        private readonly HashSet<ArtifactIndex> _enabled = new HashSet<ArtifactIndex>();

        public static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal;
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactDisabledGlobal;

        static RunArtifactManager() => StandIn.World.OnReset += () =>
        {
            _instance = null;
            onArtifactEnabledGlobal = null;
            onArtifactDisabledGlobal = null;
        };

        public static RunArtifactManager instance
        {
            get
            {
                // Added to the run's object on first use when missing, unlike the game, which sets
                // the instance only when the component is enabled.
                if (_instance == null && Run.instance != null)
                    _instance = Run.instance.GetComponent<RunArtifactManager>() ?? Run.instance.gameObject.AddComponent<RunArtifactManager>();
                return _instance;
            }
        }

        private void Awake() { if (_instance == null) _instance = this; }

        public bool IsArtifactEnabled(ArtifactDef def) => def != null && _enabled.Contains(def.artifactIndex);

        public void SetArtifactEnabledServer(ArtifactDef def, bool enabled)
        {
            if (def == null || !NetworkServer.active) return;
            if (enabled ? !_enabled.Add(def.artifactIndex) : !_enabled.Remove(def.artifactIndex)) return;
            (enabled ? onArtifactEnabledGlobal : onArtifactDisabledGlobal)?.Invoke(this, def);
        }
    }
}

using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using UnityEngine;

namespace ItemRoulette.Artifacts
{
    /// <summary>
    /// The roulette artifact. It is added through R2API's content addition, a soft dependency:
    /// without that plugin nothing is registered and Def stays null.
    /// </summary>
    public static class RouletteArtifact
    {
        public const string R2ApiGuid = "com.bepis.r2api.content_management";

        public static ArtifactDef Def { get; private set; }

        public static void Register()
        {
            Def = null;
            if (!Chainloader.PluginInfos.ContainsKey(R2ApiGuid)) return;
            AddArtifact();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddArtifact()
        {
            var def = ScriptableObject.CreateInstance<ArtifactDef>();
            def.cachedName = "ItemRoulette";
            def.nameToken = "ITEMROULETTE_ARTIFACT_ROULETTE_NAME";
            def.descriptionToken = "ITEMROULETTE_ARTIFACT_ROULETTE_DESC";
            // Blank placeholder icon.
            var icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            def.smallIconSelectedSprite = icon;
            def.smallIconDeselectedSprite = icon;
            if (ContentAddition.AddArtifactDef(def)) Def = def;
        }
    }
}

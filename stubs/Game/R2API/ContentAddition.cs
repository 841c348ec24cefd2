// Stand-in for R2API's content management plug-in: ContentAddition adds a plug-in's definitions to
// the game's catalogs; the plug-in class is what the host loads through the Chainloader.
using BepInEx;
using RoR2;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            StandIn.Content.Init();
            if (artifactDef == null || ArtifactCatalog.defs.Contains(artifactDef) || ArtifactCatalog.FindArtifactDef(artifactDef.cachedName) != null) return false;
            ArtifactCatalog.Add(artifactDef);
            return true;
        }
    }

    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")]
    public class ContentManagementPlugin : BaseUnityPlugin { }
}

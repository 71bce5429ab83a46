// Tells the shared collection scene which screen to open (card collection or art collection) across the scene load.
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CollectionSceneParameters : GlobalSingleton<CollectionSceneParameters>
    {
        public enum CollectionMode
        {
            CardCollection,
            ArtCollection,
        }

        public CollectionMode Mode = CollectionMode.CardCollection;
    }
}

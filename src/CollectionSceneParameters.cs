/*
 * One global instance tells the collection scene whether to show cards or art; card mode by
 * default.
 */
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

namespace BrisaTec.Ccg
{
    public class ShowStoreRequest
    {
        /// <summary>The StoreDisplayData.Name of the tile to select.</summary>
        public readonly string DisplayTarget;

        public ShowStoreRequest(string displayTarget)
        {
            DisplayTarget = displayTarget;
        }
    }
}

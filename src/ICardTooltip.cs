
namespace BrisaTec.Ccg
{
    /// <summary>
    /// Call CalculateHeight first, then pass its result to SetPositionAndHeight.
    /// </summary>
    public interface ICardTooltip
    {
        /// <summary>
        /// Calculates what the final height should be based on the children
        /// </summary>
        float CalculateHeight(float width);
        /// <summary>
        /// Sets the position of the object, along with the final height<br/>
        /// Also called to update the height and sets up animations or renders the object
        /// </summary>
        void SetPositionAndHeight(float ypos, float height);
        /// <summary>
        /// Destroys all children and removes newly spawned gameobjects
        /// </summary>
        void Destroy();
    }
}

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Client side of ISubSEntity: an entity nested inside another one (an artifact wrapped by
    /// the artifact that replaced it).
    /// </summary>
    public interface ISubEntity : IEntity
    {
    }
}

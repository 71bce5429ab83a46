/*
 * Empty marker interface; it declares no members.
 */
namespace BrisaTec
{
    public interface IPersistenceData
    {
    }
}

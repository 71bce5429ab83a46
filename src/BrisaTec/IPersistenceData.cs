// Marks a type whose instances are stored as persistent data.
namespace BrisaTec
{
    public interface IPersistenceData
    {
    }
}

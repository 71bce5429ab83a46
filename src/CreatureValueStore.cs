/*
 * Set takes an IID key and a ulong value and keeps nothing, and GetBool returns false for every
 * key.
 */
namespace BrisaTec.Ccg
{
    public class CreatureValueStore
    {
        public void Set(IID key, ulong value)
        {

        }

        public bool GetBool(IID key)
        {
            return false;
        }
    }
}

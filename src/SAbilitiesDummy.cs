namespace BrisaTec.Ccg
{
    /// <summary>
    /// A class (not a struct) so that `ref new SAbilitiesDummy().Abilities` refers to a heap
    /// field; writes through it are lost with the dummy.
    /// </summary>
    public class SAbilitiesDummy
    {
        public SAbilities Abilities;
    }
}

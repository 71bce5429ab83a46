namespace BrisaTec.Ccg
{
    /// <summary>
    /// What an fx plays from and to, and how strongly.
    /// </summary>
    public class FxParams
    {
        public FxEntity Source;
        public FxEntity Target;
        public int? Intensity;
        public bool AutoDestroyOnEnd = true;

        public FxParams()
            : this((FxEntity)null, (FxEntity)null, null)
        {
        }

        public FxParams(FxEntity source, FxEntity target = null, int? intensity = null)
        {
            Source = source ?? new FxEntity();
            Target = target ?? new FxEntity();
            Intensity = intensity;
        }
    }
}

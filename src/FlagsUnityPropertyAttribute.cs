using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Marker only; it carries no data and is read by whatever drawer handles flag fields.
    /// </summary>
    public class FlagsUnityPropertyAttribute : PropertyAttribute
    {
    } // class FlagsUnityPropertyAttribute
} // namespace BrisaTec.Ccg

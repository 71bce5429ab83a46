/*
 * Evaluation contract with trigger and target flags, and a context passed by ref.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IEval
    {
        TriggerSet TriggerFlags { get; }
        TargetFlagSet TargetFlags { get; }

        object EvaluateUntyped(ref SActivationContext context);
    }
    /// <summary>
    /// out TResult makes this covariant, so an IEval&lt;string&gt; can be used as an
    /// IEval&lt;object&gt;.
    /// </summary>
    public interface IEval<out TResult> : IEval
    {
        TResult Evaluate(ref SActivationContext context);
    }
}

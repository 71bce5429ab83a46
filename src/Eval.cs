/*
 * Defines expression-tree nodes that compute values, mostly long, from an SActivationContext, plus
 * static helpers that walk and fold those trees. Nodes keep their children in readonly fields
 * tagged SerializeToJson. Each node reports the union of its children's TriggerFlags and
 * TargetFlags, so a root carries every flag used anywhere below it. Comparison and boolean nodes
 * return long 1 or 0 rather than bool, so they can feed conditions and arithmetic alike. The Eval
 * helpers reach children by reflection, using field names.
 */
using System;
using System.Reflection;

using UnityEngine;
using UnityEngine.Scripting;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class PlatformDependentInitialization {
        public static void Init() {
        }

        public class Test<T, U> {
            public class Nested<V> { }
        }
    }

    /// <summary>
    /// Child nodes are looked up by the field names Subexpression, A and B. Renaming those fields
    /// in the base classes breaks walking and simplifying.
    /// </summary>
    internal static class Eval {
        /// <summary>
        /// Visits in pre-order, so the visitor sees a node before its children, and A before B.
        /// Only nodes deriving from EvalUnaryBase or either EvalBinOpBase form are descended into.
        /// Others, such as EvalIfThenElse, EvalClamp and EvalConstant, are visited as leaves. The
        /// unary base is tested first, then the untyped binary base, then the typed one.
        /// </summary>
        public static void WalkTree(IEval eval, Action<IEval> visitor) {
            if (eval == null)
                return;

            visitor(eval);
            var evalType = eval.GetType();

            var evalUnary = Reflection.FindAncestorGenericType(evalType, typeof(EvalUnaryBase<,>));
            if (evalUnary != null) {
                WalkTreeVisitField(eval, evalUnary, "Subexpression", visitor);

            } else if (Reflection.FindAncestorGenericType(evalType, typeof(EvalBinOpBase<>)) is Type evalBinOp
                ) {
                WalkTreeVisitField(eval, evalBinOp, "A", visitor);
                WalkTreeVisitField(eval, evalBinOp, "B", visitor);

            } else if (Reflection.FindAncestorGenericType(evalType, typeof(EvalBinOpBase<,,>)) is Type evalBinOp2
                ) {
                WalkTreeVisitField(eval, evalBinOp2, "A", visitor);
                WalkTreeVisitField(eval, evalBinOp2, "B", visitor);
            }
        }

        /// <summary>
        /// Looks the field up on the matched base type with NonPublic|Instance binding, which finds
        /// the protected child fields. A missing field, or a null or non-IEval value, fails Verify
        /// and that branch is skipped without throwing.
        /// </summary>
        static void WalkTreeVisitField(IEval eval, Type evalType, string fieldName, Action<IEval> visitor) {
            const BindingFlags kFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo fieldInfo;
            if (XDebug.Verify((fieldInfo = evalType.GetField(fieldName, kFlags)) != null)) {
                IEval subeval = fieldInfo.GetValue(eval) as IEval;
                if (XDebug.Verify(subeval != null)) {
                    WalkTree(subeval, visitor);
                }
            }
        }

        /// <summary>
        /// Folds only addition and subtraction. Any other node kind is returned as given, with its
        /// children untouched.
        /// </summary>
        public static IEval<long> Simplify(IEval<long> eval) {
            return SimplifyAddSubract(eval);
        }

        /// <summary>
        /// Works bottom-up: both children are simplified first, and a node whose children both come
        /// back as EvalConstant&lt;long&gt; becomes one constant. For example, Add(2, Subtract(5,
        /// 1)) folds the right side to 4 and then the whole tree to 6. Add(x, Add(1, 2)) becomes a
        /// new Add(x, 3), while a tree with nothing to fold is returned as the same instance.
        /// </summary>
        static IEval<long> SimplifyAddSubract(IEval<long> eval) {
            if (eval is EvalAdd evalAdd) {
                var A = GetSubexpression(evalAdd, evalAdd.GetType(), "A") as IEval<long>;
                var B = GetSubexpression(evalAdd, evalAdd.GetType(), "B") as IEval<long>;
                if (A != null && B != null) {
                    var A2 = SimplifyAddSubract(A);
                    var B2 = SimplifyAddSubract(B);

                    if (A2 is EvalConstant<long> const1 && B2 is EvalConstant<long> const2) {
                        // Constants ignore the context, so a default SActivationContext is enough
                        // to read them. The fold uses the same long addition as EvalAdd.Evaluate.
                        var context = new SActivationContext();
                        eval = new EvalConstant<long>(const1.Evaluate(ref context) + const2.Evaluate(ref context));

                    } else if (A != A2 || B != B2) {
                        eval = new EvalAdd(A2, B2);
                    }
                }
            }
            // Tests the possibly replaced eval. A node just rebuilt as an EvalAdd or constant
            // falls through unchanged.
            if (eval is EvalSubtract evalSubtract) {
                var A = GetSubexpression(evalSubtract, evalSubtract.GetType(), "A") as IEval<long>;
                var B = GetSubexpression(evalSubtract, evalSubtract.GetType(), "B") as IEval<long>;
                if (A != null && B != null) {
                    var A2 = SimplifyAddSubract(A);
                    var B2 = SimplifyAddSubract(B);

                    if (A2 is EvalConstant<long> const1 && B2 is EvalConstant<long> const2) {
                        var context = new SActivationContext();
                        eval = new EvalConstant<long>(const1.Evaluate(ref context) - const2.Evaluate(ref context));

                    } else if (A != A2 || B != B2) {
                        eval = new EvalSubtract(A2, B2);
                    }
                }
            }
            return eval;
        }

        /// <summary>
        /// Returns null when the field is absent or does not hold an IEval. Passing a concrete type
        /// such as EvalAdd works because GetField with NonPublic also returns protected fields
        /// declared on base classes.
        /// </summary>
        static IEval GetSubexpression(IEval eval, Type evalType, string fieldName) {
            const BindingFlags kFlags = BindingFlags.NonPublic | BindingFlags.Instance;

            FieldInfo fieldInfo;
            if (XDebug.Verify((fieldInfo = evalType.GetField(fieldName, kFlags)) != null)) {
                return fieldInfo.GetValue(eval) as IEval;
            }
            return null;
        }
    }

    /// <summary>
    /// EvaluateUntyped boxes the typed result, and both flag sets default to none unless a subclass
    /// overrides them.
    /// </summary>
    [Preserve]
    abstract class EvalBase : IEval {
        public abstract object EvaluateUntyped(ref SActivationContext context);
        public virtual TriggerSet TriggerFlags => TriggerSet.None;
        public virtual TargetFlagSet TargetFlags => TargetFlagPreset.None;
    }

    [Preserve]
    abstract class EvalBase<TResult> : EvalBase, IEval<TResult> {
        public abstract TResult Evaluate(ref SActivationContext context);
        public override object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
    }

    [Preserve]
    abstract class EvalUnaryBase<TEval, TResult> : IEval<TResult> {
        [SerializeToJson] protected readonly IEval<TEval> Subexpression;
        public EvalUnaryBase(IEval<TEval> subexpression) { Subexpression = subexpression; }
        /// <summary>
        /// Flags pass straight through from Subexpression, so a unary node adds none of its own
        /// unless a subclass overrides them.
        /// </summary>
        public virtual TriggerSet TriggerFlags => Subexpression.TriggerFlags;
        public virtual TargetFlagSet TargetFlags => Subexpression.TargetFlags;
        public object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
        public abstract TResult Evaluate(ref SActivationContext context);
    }

    /// <summary>
    /// Holds A and B as plain IEval, unlike the typed variant below. Its flags are the union of
    /// both children.
    /// </summary>
    [Preserve]
    abstract class EvalBinOpBase<TResult> : IEval<TResult> {
        [SerializeToJson] protected readonly IEval A;
        [SerializeToJson] protected readonly IEval B;
        public EvalBinOpBase(IEval a, IEval b) { A = a; B = b; }
        // Eval<TResult>
        public virtual TriggerSet TriggerFlags => A.TriggerFlags | B.TriggerFlags;
        public virtual TargetFlagSet TargetFlags => A.TargetFlags | B.TargetFlags;
        public object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
        public abstract TResult Evaluate(ref SActivationContext context);
    }

    /// <summary>
    /// The arithmetic and comparison nodes below derive from this typed variant, so their Evaluate
    /// methods call A and B directly and get typed values.
    /// </summary>
    [Preserve]
    abstract class EvalBinOpBase<TA, TB, TResult> : IEval<TResult> {        
        [SerializeToJson] protected readonly IEval<TA> A;
        [SerializeToJson] protected readonly IEval<TB> B;
        public EvalBinOpBase(IEval<TA> a, IEval<TB> b) { A = a; B = b; }
        // Eval<TResult>
        public virtual TriggerSet TriggerFlags => A.TriggerFlags | B.TriggerFlags;
        public virtual TargetFlagSet TargetFlags => A.TargetFlags | B.TargetFlags;
        public object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
        public abstract TResult Evaluate(ref SActivationContext context);
    }

    [Preserve]
    class EvalConstant<T> : EvalBase<T> {
        [SerializeToJson] readonly T Value;
        /// <summary>
        /// Leaves Value at default(T).
        /// </summary>
        public EvalConstant() {}
        public EvalConstant(T value) { Value = value; }
        public override T Evaluate(ref SActivationContext context) => Value;
    }

    [Preserve]
    class EvalAdd : EvalBinOpBase<long, long, long> {
        /// <summary>
        /// The private parameterless constructors here and in the binary nodes below pass null
        /// children. TriggerFlags, TargetFlags and Evaluate all dereference A and B, so such an
        /// instance works only once both hold values.
        /// </summary>
        EvalAdd() : base(null, null) {}
        public EvalAdd(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// A is evaluated before B with the same context reference, so any change A makes to the
        /// context is seen by B.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) + B.Evaluate(ref context);
    }

    [Preserve]
    class EvalSubtract : EvalBinOpBase<long, long, long> {
        EvalSubtract() : base(null, null) {}
        public EvalSubtract(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) - B.Evaluate(ref context);
    }

    [Preserve]
    class EvalMultiply : EvalBinOpBase<long, long, long> {
        EvalMultiply() : base(null, null) {}
        public EvalMultiply(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) * B.Evaluate(ref context);
    }

    [Preserve]
    class EvalDivide : EvalBinOpBase<long, long, long> {
        EvalDivide() : base(null, null) {}
        public EvalDivide(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// A zero divisor is reported through Verify and yields 0 instead of throwing. Otherwise
        /// long division truncates toward zero, so -7 / 2 gives -3.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) {
            var a = A.Evaluate(ref context);
            var b = B.Evaluate(ref context);
            if (XDebug.Verify(b != 0, "Dividing {0} by 0", a))
                return a / b;
            return 0;
        }
    }

    [Preserve]
    class EvalModulo : EvalBinOpBase<long, long, long> {
        EvalModulo() : base(null, null) {}
        public EvalModulo(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// As in EvalDivide, a zero divisor gives 0. The remainder takes the dividend's sign: -7 %
        /// 3 gives -1 and 7 % -3 gives 1.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) {
            var a = A.Evaluate(ref context);
            var b = B.Evaluate(ref context);
            if (XDebug.Verify(b != 0, "Modulo {0} by 0", a))
                return a % b;
            return 0;
        }
    }

    /// <summary>
    /// Create returns the new node typed only as IEval. The comparison results here and below are 1
    /// for true and 0 for false.
    /// </summary>
    [Preserve]
    class EvalEqualsEquals : EvalBinOpBase<long, long, long> {
        EvalEqualsEquals() : base(null, null) {}
        public EvalEqualsEquals(IEval<long> a, IEval<long> b) : base(a, b) {}
        public static IEval Create(IEval<long> a, IEval<long> b) => new EvalEqualsEquals(a, b);

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalEqualsEqualsString : EvalBinOpBase<string, string, long> {
        EvalEqualsEqualsString() : base(null, null) {}
        public EvalEqualsEqualsString(IEval<string> a, IEval<string> b) : base(a, b) {}
        public static IEval Create(IEval<string> a, IEval<string> b) => new EvalEqualsEqualsString(a, b);

        /// <summary>
        /// Both operands are statically string, so == compares contents rather than references. Two
        /// null strings compare equal and give 1.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalEqualsEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long> {
        EvalEqualsEqualsSEntity() : base(null, null) {}
        public EvalEqualsEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) {}
        public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b) => new EvalEqualsEqualsSEntity(a, b);

        /// <summary>
        /// ISEntity is an interface, so == here is reference equality. Two distinct entity objects
        /// compare unequal even if they describe the same thing.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalNotEquals : EvalBinOpBase<long, long, long> {
        EvalNotEquals() : base(null, null) {}
        public EvalNotEquals(IEval<long> a, IEval<long> b) : base(a, b) {}
        public static IEval Create(IEval<long> a, IEval<long> b) => new EvalNotEquals(a, b);

        /// <summary>
        /// Written as the inverse of ==, so for the same operands it always returns 1 minus what
        /// EvalEqualsEquals returns.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == B.Evaluate(ref context) ? 0 : 1;
    }

    [Preserve]
    class EvalNotEqualsString : EvalBinOpBase<string, string, long> {
        EvalNotEqualsString() : base(null, null) {}
        public EvalNotEqualsString(IEval<string> a, IEval<string> b) : base(a, b) {}
        public static IEval Create(IEval<string> a, IEval<string> b) => new EvalNotEqualsString(a, b);

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalNotEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long> {
        EvalNotEqualsSEntity() : base(null, null) {}
        public EvalNotEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) {}
        public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b) => new EvalNotEqualsSEntity(a, b);

        /// <summary>
        /// Reference inequality, the mirror of EvalEqualsEqualsSEntity.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == B.Evaluate(ref context) ? 0 : 1;
    }

    [Preserve]
    class EvalLessThan : EvalBinOpBase<long, long, long> {
        EvalLessThan() : base(null, null) {}
        public EvalLessThan(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) < B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalLessThanEquals : EvalBinOpBase<long, long, long> {
        EvalLessThanEquals() : base(null, null) {}
        public EvalLessThanEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// Computed as not-greater-than: (3, 3) and (2, 3) give 1, and (4, 3) gives 0.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) > B.Evaluate(ref context) ? 0 : 1;
    }

    [Preserve]
    class EvalGreaterThan : EvalBinOpBase<long, long, long> {
        EvalGreaterThan() : base(null, null) {}
        public EvalGreaterThan(IEval<long> a, IEval<long> b) : base(a, b) {}

        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) > B.Evaluate(ref context) ? 1 : 0;
    }

    [Preserve]
    class EvalGreaterThanEquals : EvalBinOpBase<long, long, long> {
        EvalGreaterThanEquals() : base(null, null) {}
        public EvalGreaterThanEquals(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// Computed as not-less-than: (3, 3) gives 1 and (2, 3) gives 0.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) < B.Evaluate(ref context) ? 0 : 1;
    }

    [Preserve]
    class EvalBoolOr : EvalBinOpBase<long, long, long> {
        EvalBoolOr() : base(null, null) {}
        public EvalBoolOr(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// Any nonzero operand counts as true and the result is normalized to 1, so (0, 7) gives 1.
        /// B is not evaluated when A is nonzero.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == 0 && B.Evaluate(ref context) == 0 ? 0 : 1;
    }

    [Preserve]
    class EvalBoolAnd : EvalBinOpBase<long, long, long> {
        EvalBoolAnd() : base(null, null) {}
        public EvalBoolAnd(IEval<long> a, IEval<long> b) : base(a, b) {}

        /// <summary>
        /// B is not evaluated when A is zero. (5, -2) gives 1, since both operands are nonzero.
        /// </summary>
        public override long Evaluate(ref SActivationContext context) => A.Evaluate(ref context) == 0 || B.Evaluate(ref context) == 0 ? 0 : 1;
    }

    [Preserve]
    class EvalIfThenElse<TResult> : IEval<TResult> {
        [SerializeToJson] readonly IEval<long> Condition;
        [SerializeToJson] readonly IEval<TResult> A, B;

        /// <summary>
        /// The flags include all three children even though Evaluate runs only one branch.
        /// </summary>
        public TriggerSet TriggerFlags => Condition.TriggerFlags | A.TriggerFlags | B.TriggerFlags;
        public TargetFlagSet TargetFlags => Condition.TargetFlags | A.TargetFlags | B.TargetFlags;

        public EvalIfThenElse() { }
        public EvalIfThenElse(IEval<long> condition, IEval<TResult> a, IEval<TResult> b) {
            Condition = condition;
            A = a;
            B = b;
        }

        /// <summary>
        /// Any nonzero condition selects A and zero selects B. Only the selected branch is
        /// evaluated.
        /// </summary>
        public TResult Evaluate(ref SActivationContext context) => Condition.Evaluate(ref context) == 0 ? B.Evaluate(ref context) : A.Evaluate(ref context);

        public object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
    }

    [Preserve]
    class EvalClamp : IEval<long> {
        [SerializeToJson] readonly IEval<long> Value;
        [SerializeToJson] readonly IEval<long> Min;
        [SerializeToJson] readonly IEval<long> Max;

        public TriggerSet TriggerFlags => Value.TriggerFlags | Min.TriggerFlags | Max.TriggerFlags;
        public TargetFlagSet TargetFlags => Value.TargetFlags | Min.TargetFlags | Max.TargetFlags;

        EvalClamp() { }
        public EvalClamp(IEval<long> value, IEval<long> min, IEval<long> max) {
            Value = value; Min = min; Max = max;
        }

        /// <summary>
        /// Value, Min and Max are evaluated in that order, each with the same context, before
        /// clamping.
        /// </summary>
        public long Evaluate(ref SActivationContext context) => XMath.Clamp(Value.Evaluate(ref context), Min.Evaluate(ref context), Max.Evaluate(ref context));

        public object EvaluateUntyped(ref SActivationContext context) => Evaluate(ref context);
    }
}

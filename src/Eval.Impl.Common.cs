/*
 * Expression nodes for ability evaluation that read values either from the activation context's
 * value store or from scene and game state. The load nodes look up a stored object by key and turn
 * it into a long, string or entity; on failure they return a default, and the long loader can
 * evaluate a fallback expression instead. The entity nodes chain together: a state entity from a
 * sub-expression is mapped through the game controller to a live entity, and that entity is mapped
 * through its MonoBehaviour to a GameObject. Each Evaluate takes the context by ref and passes it
 * on unchanged to any sub-expression.
 */
using System;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Subclasses supply only Convert, while lookup, null checks and warnings live in Evaluate
    /// here. Any failure yields default(T), which is null for the string and entity loads.
    /// </summary>
    [Preserve]
    // @summary: Loads a value by key from the store
    // @args: key - name of the key in the value store
    internal abstract class EvalLoadBase<T> : EvalBase<T>
    {
        [SerializeToJson]
        protected string Key;

        /// <summary>
        /// Evaluate calls this only with a non-null value found in the store, so implementations
        /// need not handle a missing key.
        /// </summary>
        protected abstract T Convert(object o);

        public override TargetFlagSet TargetFlags => TargetFlagPreset.Any;
        public override TriggerSet TriggerFlags => TriggerSet.None;

        /// <summary>
        /// Leaves Key null, and an instance evaluated with Key still null or empty returns
        /// default(T) without touching the store.
        /// </summary>
        protected EvalLoadBase()
        {
            Key = null;
        }

        public EvalLoadBase(string key)
        {
            XDebug.Verify(key != null);
            Key = key;
        }

        public override T Evaluate(ref SActivationContext context)
        {
            // Each step is gated on Verify's result, so an empty key skips the lookup entirely and
            // falls through to default(T).
            if (XDebug.Verify(!string.IsNullOrEmpty(Key)))
            {
                if (XDebug.Verify(context.ValueStore != null))
                {
                    object val;
                    // A key that is present but mapped to null counts as missing and takes the
                    // warning branch.
                    if (XDebug.Verify(context.ValueStore.TryGetValue(Key, out val))
                    && val != null)
                    {
                        return Convert(val);
                    }
                    else
                    {
                        // The warning lists every key currently in the store, to show which names
                        // were available.
                        XDebug.LogWarning(
                            "Failed to get key: {0}. Available keys: {1}. GameId={2}; Actor:{3}; Ability:{4}",
                            Key,
                            string.Join(", ", context.ValueStore.Keys.ToArray()),
                            context.sgame.GameId,
                            context.sactor,
                            context.Ability);
                    }
                }
                else
                {
                    XDebug.LogWarning("Value store is null. Key={0}; GameId={1}; Actor:{2}; Ability:{3}",
                        Key,
                        context.sgame.GameId,
                        context.sactor,
                        context.Ability);
                }
            }

            return default(T);
        }
    }


    /// <summary>
    /// Overrides Evaluate so that a missing store, a missing key or a null value falls back to
    /// DefaultValue instead of returning plain default.
    /// </summary>
    [Preserve]
    internal class EvalLoadLong : EvalLoadBase<long>
    {
        /// <summary>
        /// Optional expression evaluated against the same context when the load fails; when it is
        /// null, failures give 0.
        /// </summary>
        public IEval<long> DefaultValue;

        private EvalLoadLong()
            : base()
        {
        }

        public EvalLoadLong(string key, IEval<long> defaultValue)
            : base(key)
        {
            DefaultValue = defaultValue;
        }


        protected override long Convert(object o)
        {
            return ConvertToLong(o);
        }
        
        /// <summary>
        /// Matches the exact runtime type against the built-in numeric types and char. Any other
        /// type, such as the string "5" or a boxed enum, gives 0. Floating and decimal values
        /// truncate toward zero, so 2.9f becomes 2 and -2.9 becomes -2. A char gives its code, so
        /// 'A' becomes 65.
        /// </summary>
        public static long ConvertToLong(object o)
        {
            var t = o.GetType();

            if (t == typeof(long))
            {
                return (long)o;
            }

            if (t == typeof(int))
            {
                return (int)o;
            }

            if (t == typeof(byte))
            {
                return (byte)o;
            }

            if (t == typeof(sbyte))
            {
                return (sbyte)o;
            }

            if (t == typeof(char))
            {
                return (char)o;
            }

            if (t == typeof(short))
            {
                return (short)o;
            }

            if (t == typeof(ushort))
            {
                return (ushort)o;
            }

            if (t == typeof(uint))
            {
                return (uint)o;
            }

            if (t == typeof(ulong))
            {
                return (long)(ulong)o;
            }

            if (t == typeof(float))
            {
                return (long)(float)o;
            }

            if (t == typeof(double))
            {
                return (long)(double)o;
            }

            if (t == typeof(decimal))
            {
                return (long)(decimal)o;
            }

            return 0;
        }


        public override long Evaluate(ref SActivationContext context)
        {
            // Unlike the base, only the empty-key check goes through Verify. A missing store or
            // key is treated as an ordinary case and uses the default.
            var b = XDebug.Verify(!string.IsNullOrEmpty(Key));
            if (b)
            {
                object val = null;

                if (context.ValueStore == null)
                {
                    return getDefault(ref context);
                }

                if ((!context.ValueStore.TryGetValue(Key, out val) || val == null))
                {
                    return getDefault(ref context);
                }

                return Convert(val);

            }
            return getDefault(ref context);
        }

        /// <summary>
        /// Shared fallback for every failure path in Evaluate: it evaluates DefaultValue when set,
        /// and otherwise logs and returns 0.
        /// </summary>
        private long getDefault(ref SActivationContext context)
        {
            if (DefaultValue == null)
            {
                XDebug.LogWarning("Value store is null. Key={0}; GameId={1}; Actor:{2}; Ability:{3}",
                    Key,
                    context.sgame.GameId,
                    context.sactor,
                    context.Ability);
                return 0;
            }
            else
            {
                return DefaultValue.Evaluate(ref context);
            }
        }
    }

    [Preserve]
    internal class EvalLoadString : EvalLoadBase<string>
    {
        private EvalLoadString()
            : base()
        {
        }

        public EvalLoadString(string key)
            : base(key)
        {
        }

        protected override string Convert(object o)
        {
            if (o == null)
            {
                return null;
            }

            // Any stored object becomes its ToString text, so a stored long 5 loads as "5".
            return o.ToString();
        }
    }

    [Preserve]
    internal class EvalLoadEntity : EvalLoadBase<ISEntity>
    {
        private EvalLoadEntity() : base()
        {
        }

        public EvalLoadEntity(string key)
            : base(key)
        {
        }

        /// <summary>
        /// A value of another type still reaches the as cast after the Verify check and becomes
        /// null, so callers receive null rather than an exception.
        /// </summary>
        protected override ISEntity Convert(object o)
        {
            BrisaTec.XDebug.Verify(o is ISEntity, "Failed to convert {0} into ISEntity", o);
            return o as ISEntity;
        }
    }

    /// <summary>
    /// Ignores the context and reads the front player's selection. It gives null when there is no
    /// front player or when the selected object is not an IEntity.
    /// </summary>
    [Preserve]
    internal class EvalSelectedEntity : EvalBase<IEntity>
    {
        public override IEntity Evaluate(ref SActivationContext context)
        {
            if (SelectionController.FrontPlayer == null)
            {
                return null;
            }
            else
            {
                return SelectionController.FrontPlayer.SelectedObject as IEntity;
            }
        }
    }

    [Preserve]
    internal class EvalSlowFindGameObjectByName : EvalBase<GameObject>
    {
        [SerializeToJson]
        private string ObjectName;

        public EvalSlowFindGameObjectByName(string objectName)
        {
            ObjectName = objectName;
        }

        /// <summary>
        /// A GameObject stored under ObjectName takes precedence. A missing store, an absent key or
        /// a stored value of another type falls back to a scene search by that name that also
        /// covers inactive objects.
        /// </summary>
        public override GameObject Evaluate(ref SActivationContext context)
        {
            object val;

            var d = context.ValueStore;

            GameObject result;
            if (d != null && d.TryGetValue(ObjectName, out val))
            {
                result = val as GameObject;
                // Unity's overloaded == also reports a destroyed GameObject as null, so a
                // destroyed stored object triggers the search as well.
                if (result == null)
                {
                    result = GameObjectUtil.SlowFindByNameIncludeInactive(ObjectName);
                }
            }
            else
            {
                result = GameObjectUtil.SlowFindByNameIncludeInactive(ObjectName);
            }

            return result;
        }
    }

    /// <summary>
    /// Maps the state entity produced by the sub-expression to the game controller's live entity of
    /// type TEntity. A null sub-result gives null without any lookup.
    /// </summary>
    [Preserve]
    internal class EvalSEntityToEntity<TEntity> : EvalUnaryBase<ISEntity, TEntity> where TEntity : class, IEntity
    {
        private EvalSEntityToEntity() : base(null)
        {
        }

        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression)
        {
        }

        public override TEntity Evaluate(ref SActivationContext context)
        {
            var se = Subexpression.Evaluate(ref context);

            if (XDebug.Verify(se != null))
            {
                return SceneSingleton<GameController>.Instance.TryGetEntity<TEntity>(se);
            }

            return null;
        }
    }
    
    /// <summary>
    /// Non-generic form with TEntity fixed to IEntity, for callers that need no narrower entity
    /// type.
    /// </summary>
    [Preserve]
    internal class EvalSEntityToEntity : EvalSEntityToEntity<IEntity>
    {
        private EvalSEntityToEntity() : base((IEval<ISEntity>)null)
        {
        }
        
        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression)
        {
        }
    }

    [Preserve]
    internal class EvalGetGameObject : EvalUnaryBase<IEntity, GameObject>
    {

        private EvalGetGameObject() : base(null)
        {
        }

        public EvalGetGameObject(IEval<IEntity> subexpression) : base(subexpression)
        {
        }

        /// <summary>
        /// Resolves the entity first, then its MonoBehaviour, and returns that component's
        /// GameObject. A null at either step gives null.
        /// </summary>
        public override GameObject Evaluate(ref SActivationContext context)
        {
            var se = Subexpression.Evaluate(ref context);


            if (XDebug.Verify(se != null))
            {
                var mb = se.ToMonoBehaviour();
                if (XDebug.Verify(mb != null))
                {
                    return mb.gameObject;
                }
            }

            return null;
        }
    }
}

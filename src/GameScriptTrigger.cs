/*
 * Describes one scripted reaction: a named list of conditions that must all hold and a list of
 * actions run in order when they do. Initialize hands each condition and action its owning
 * trigger, logging and skipping any item that throws so the rest still initialize. TryExecute then
 * checks the conditions against a context and runs the actions with that same context.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GameScriptTrigger
    {
        public string Name;
        public bool Simulation;
        public GameScriptEventSet Events;

        public List<IGameScriptCondition> Conditions;

        public List<IGameScriptAction> Actions;

        /// <summary>
        /// isSessionTrigger is passed only to actions; conditions receive just the trigger.
        /// </summary>
        public void Initialize(bool isSessionTrigger)
        {
            if (Conditions != null)
            {
                for (int i = 0; i < Conditions.Count; ++i)
                {
                    try
                    {
                        Conditions[i].Initialize(this);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to initialize {0}.Condition[{1}]: {2}", Name, i, e);
                    }
                }
            }

            if (Actions != null)
            {
                for (int i = 0; i < Actions.Count; ++i)
                {
                    try
                    {
                        Actions[i].Initialize(this, isSessionTrigger);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to initialize {0}.Action[{1}]: {2}", Name, i, e);
                    }
                }
            }
        }

        /// <summary>
        /// Conditions act as a logical AND: the first one that returns false or throws ends the
        /// call before any action runs, and a null condition list lets the actions run
        /// unconditionally.
        /// </summary>
        public void TryExecute(ref GameScriptContext context)
        {
            if (Conditions != null)
            {
                for (int i = 0; i < Conditions.Count; ++i)
                {
                    try
                    {
                        if (Conditions[i].Evaluate(ref context) == false)
                        {
                            return;
                        }
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to evaluate {0}.Condition[{1}]: {2}", Name, i, e);
                        return;
                    }
                }
            }

            if (Actions != null)
            {
                for (int i = 0; i < Actions.Count; ++i)
                {
                    try
                    {
                        // Actions share the context by ref, so each one sees whatever the actions
                        // before it changed.
                        Actions[i].Execute(ref context);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to evaluate {0}.Action[{1}]: {2}", Name, i, e);
                        // A throwing action stops the rest of the list, but actions already run
                        // are not undone.
                        break;
                    }
                }
            }
        }

        //Helpers to make life easier when halfway through adding Conditions/Actions. Don't use these.
        public void AddCondition(IGameScriptCondition condition)
        {
            GetOrCreateListAndAdd(ref Conditions, condition);
        }
        public void AddAction(IGameScriptAction action)
        {
            GetOrCreateListAndAdd(ref Actions, action);
        }
        /// <summary>
        /// Takes the list by ref so that a newly created list is stored back into the trigger's
        /// field.
        /// </summary>
        static void GetOrCreateListAndAdd<T>(ref List<T> list, T item)
        {
            if (list == null)
            {
                list = new List<T>();
            }
            list.Add(item);
        }

        public override string ToString()
        {
            return string.Format("GameScriptTrigger({0})", Name);
        }
    }
}

/*
 * Holds a scenario's game-script triggers and sends game events to them. Regular triggers can run
 * in any game, but session triggers run only outside simulation. SimulationTrigger records whether
 * any regular trigger runs in simulation, so simulated events can be skipped early. During each
 * event, the context's key-value pairs are added to the script's Variables and removed again once
 * dispatch ends. A depth counter caps how deeply trigger executions can nest.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ScenarioScript
	{
		[NonSerialized]
		public bool SimulationTrigger;

		public List<GameScriptTrigger> Triggers;
		public List<GameScriptTrigger> SessionTriggers;

		Dictionary<string, object> Variables;
		int RecursionLevel;
		const int RecursionLevelMax = 100;

		public void Initialize()
		{
			SimulationTrigger = false;
			if(Triggers != null)
			{
				foreach (GameScriptTrigger script in Triggers)
				{
					// Regular triggers are initialized with false and session triggers with true.
					// The simulation flag is rebuilt from Triggers alone.
					script.Initialize(false);
					SimulationTrigger |= script.Simulation;
				}
			}
		}

		public void ClearSessionTriggers()
		{
			this.SessionTriggers = null;
		}

		public void InitializeSessionTriggers()
		{
			if (SessionTriggers != null)
			{
				foreach (GameScriptTrigger script in SessionTriggers)
				{
					script.Initialize(true);
				}
			}
		}

		public ScenarioScript Clone()
		{
			var clone = new ScenarioScript();
			clone.SimulationTrigger = SimulationTrigger;
			// The clone shares the trigger lists rather than copying them. Only Variables gets a
			// new dictionary, holding the same values, and an empty Variables stays null in the
			// clone.
			clone.Triggers = Triggers;
			clone.SessionTriggers = SessionTriggers;
			if(Variables != null && Variables.Count > 0)
			{
				clone.Variables = new Dictionary<string, object>();
				foreach (var kv in Variables)
				{
					clone.Variables.Add(kv.Key, kv.Value);
				}
			}
			return clone;
		}

		public uint Checksum(uint cur, ChecksumFlags checksumFlags = ChecksumFlags.None)
		{
			// Returns the running checksum unchanged, so scripts add nothing to it.
			return cur;
		}

		public void Merge(ScenarioScript other)
		{
			if (other != null)
			{
				if (other.Triggers != null)
				{
					foreach (GameScriptTrigger script in other.Triggers)
					{
						AddTrigger(script);
						SimulationTrigger |= script.Simulation;
					}
				}

				if(other.SessionTriggers != null)
				{
					foreach(GameScriptTrigger script in other.SessionTriggers)
					{
						AddSessionTrigger(script);
					}
				}
			}
			return;
		}

        public bool IsEmpty
        {
            get
            {
                return (Triggers == null || Triggers.Count == 0) && (SessionTriggers == null || SessionTriggers.Count == 0);
            }
        }

		public static void FireEvent(GameScriptContext context)
		{
			if (context.SGame.ScenarioScript != null)
			{
				context.SGame.ScenarioScript.InternalFireEvent(ref context);
			}
		}

		void InternalFireEvent(ref GameScriptContext context)
		{
			bool isSimulation = context.SGame.IsSimulation;
			// don't process if simulating and this script does not have simulation triggers
			if (isSimulation && !SimulationTrigger)
			{
				return;
			}

			bool hasVariables = Variables != null;
			Dictionary<string, object> keyValueStore = context.KeyValueStore;
			if(hasVariables && keyValueStore != null)
			{
				foreach(var kv in keyValueStore)
				{
					// An event key is added only when no variable of that name exists yet.
					if(XDebug.Verify(!Variables.ContainsKey(kv.Key)))
					{
						Variables[kv.Key] = kv.Value;
					}
				}
			}
			if(Variables != null)
			{
				// Triggers then see the script's Variables, event keys included, as the context's
				// store.
				context.KeyValueStore = Variables;
			}

			if (Triggers != null)
			{
				foreach (GameScriptTrigger trigger in Triggers)
				{
					// A trigger fires when its event mask shares any flag with the event. In
					// simulation, only triggers marked Simulation run.
					if ((context.EventType & trigger.Events).HasAnyFlags)
					{
						if (!isSimulation || trigger.Simulation)
						{
							TryExecuteTrigger(trigger, ref context);
						}
					}
				}
			}

			// don't process session triggers when simulating
			if (SessionTriggers != null && !isSimulation)
			{
				foreach (GameScriptTrigger trigger in SessionTriggers)
				{
					if((context.EventType & trigger.Events).HasAnyFlags)
					{
						TryExecuteTrigger(trigger, ref context);
					}
				}
			}

			// The event's keys are taken back out so they do not carry over into later events.
			if(hasVariables && keyValueStore != null)
			{
				foreach (var kv in keyValueStore)
				{
					Variables.Remove(kv.Key);
				}
			}
		}

		public void TryExecuteTrigger(GameScriptTrigger trigger, ref GameScriptContext context)
		{
			// Counts nested executions; once 100 levels deep, the trigger is skipped instead of
			// run.
			if(XDebug.Verify(RecursionLevel < RecursionLevelMax))
			{
				RecursionLevel++;
				trigger.TryExecute(ref context);
				RecursionLevel--;
			}
		}

		public void AddTrigger(GameScriptTrigger trigger)
		{
			if (Triggers == null)
			{
				Triggers = new List<GameScriptTrigger>();
			}
			Triggers.Add(trigger);
			SimulationTrigger |= trigger.Simulation;
		}

		public void AddSessionTrigger(GameScriptTrigger trigger)
		{
			if(SessionTriggers == null)
			{
				SessionTriggers = new List<GameScriptTrigger>();
			}
			SessionTriggers.Add(trigger);
		}
	}
}

/*
 * Upgrades a saved game, held as nested string-keyed dictionaries, from an older data version to a
 * target version in fixed steps. Convert walks the top level and hands each sub-object (game
 * setup, phase state, scenario script, players) to a versioner for that shape. Player data goes
 * through a Context, whose private converters recurse down through lanes, creatures, enchantments,
 * cards, relics, modifiers and abilities. Each step runs only when the data is older than the
 * step's version and the target is at or above it, then raises the working version, so steps apply
 * in ascending order and a conversion that starts mid-way skips the earlier ones. A Context
 * carries a map from old player iid strings to new ids, filled by GatherPlayerIds and read when
 * card ability sources are rewritten.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;
using static BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The entry point is Convert; steps write into the dictionary passed in, so the caller's data
    /// is changed, and the bool reports whether every checked step succeeded.
    /// </summary>
    public static class SGameVersioner
    {
        /// <summary>
        /// Holds per-run state for converting player data; a new one is made for each top-level
        /// step, so ids gathered in one step are visible only to the ConvertPlayer calls that share
        /// the same instance.
        /// </summary>
        private class Context
        {
            /// <summary>
            /// Maps a player's old iid to its new id string; keys must be unique, and
            /// GatherPlayerIds fails on a repeated iid.
            /// </summary>
            private Dictionary<string, string> playerIdConversion = new Dictionary<string, string>();

            /// <summary>
            /// Called once per player entry before ConvertPlayer at the version-19 step; it records
            /// ids without changing the player dictionary, and returns true at once when the range
            /// doesn't cross 19.
            /// </summary>
            public bool GatherPlayerIds(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                const int ADD_PLAYER_ID_VERSION = 19;
                if (dataVersion < ADD_PLAYER_ID_VERSION && targetVersion >= ADD_PLAYER_ID_VERSION)
                {
                    // The player index must be present, must be an int and must be under 4, or
                    // gathering fails.
                    if (!XDebug.Verify((VersionerUtil.TryGetSubobject<int>(data, "index", out int index)) && index < 4)) return false;
                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject<string>(data, "iid", out string iid))) return false;
                    if (!XDebug.Verify(playerIdConversion.ContainsKey(iid) == false)) return false;
                    // The new id is 55 plus the index, so index 0 maps to "55" and index 3 maps to
                    // "58".
                    playerIdConversion.Add(iid, ((45 + index) + 10).ToString());
                }
                return true;
            }

            /// <summary>
            /// Upgrades one player dictionary through steps 7, 16, 19, 26 and 35, each converting
            /// the player's sub-objects to that step's version and then raising dataVersion; a
            /// player at version 10 targeted at 26 runs the 16, 19 and 26 steps and skips 7 and 35.
            /// </summary>
            public bool ConvertPlayer(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                const int BASIC_EDIT_VERSION = 7;
                if (dataVersion < BASIC_EDIT_VERSION && targetVersion >= BASIC_EDIT_VERSION)
                {
                    // The library is converted by SLibraryVersioner only within this step's range;
                    // no later step touches it.
                    VersionerUtil.ConvertSubobject(dataVersion, BASIC_EDIT_VERSION, data, "library", SLibraryVersioner.Convert);

                    dataVersion = BASIC_EDIT_VERSION;
                }

                const int LANES_ABILITIES_CONVERT = 16;
                if (dataVersion < LANES_ABILITIES_CONVERT && targetVersion >= LANES_ABILITIES_CONVERT)
                {
                    // Only the lanes container changes here, with its lane items taken up to
                    // version 16.
                    VersionerUtil.ConvertSubobject(dataVersion, LANES_ABILITIES_CONVERT, data, "lanes", convertLanes);

                    dataVersion = LANES_ABILITIES_CONVERT;
                }

                const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                {
                    // Every sub-object in this step is converted from the same starting version.
                    int localDataVersion = dataVersion;

                    // Abilities, hand cards, modifiers and relics go through the Optional helpers
                    // while lanes does not; ability sources inside them are remapped through
                    // playerIdConversion, so GatherPlayerIds must already have run on this
                    // Context.
                    VersionerUtil.ConvertSubobjectOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "abilities", convertSAbilities);
                    //Convert entity structures.
                    VersionerUtil.ConvertSubobjectListOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "hand", convertSCard);
                    VersionerUtil.ConvertSubobject(localDataVersion, HAND_CONVERSION_VERSION, data, "lanes", convertLanes);
                    VersionerUtil.ConvertSubobjectListOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "PlayerModifiers", convertPlayerModifier, true);

                    //Relic
                    VersionerUtil.ConvertSubobjectOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "path", convertRelic);
                    // The path and power entries both hold relic-shaped data and share
                    // convertRelic.
                    VersionerUtil.ConvertSubobjectOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "power", convertRelic);

                    dataVersion = HAND_CONVERSION_VERSION;
                }

                const int STEALTH_VERSION = 26;
                if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                {
                    int localDataVersion = dataVersion;
                    // From this step on, each call is wrapped in Verify, so the first failing
                    // sub-object makes ConvertPlayer return false and leaves the later sub-objects
                    // and steps unconverted.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "abilities", convertSAbilities))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(localDataVersion, STEALTH_VERSION, data, "hand", convertSCard))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(localDataVersion, STEALTH_VERSION, data, "lanes", convertLanes))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(localDataVersion, STEALTH_VERSION, data, "PlayerModifiers", convertPlayerModifier, true))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "path", convertRelic))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "power", convertRelic))) return false;

                    dataVersion = STEALTH_VERSION;
                }

                const int ACTIONS_VERSION = 35;
                if (dataVersion < ACTIONS_VERSION && targetVersion >= ACTIONS_VERSION)
                {
                    // At version 35 only lanes change; the step reaches convertCreature through
                    // convertLanes and convertSLane to rewrite creature action bits.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, ACTIONS_VERSION, data, "lanes", convertLanes))) return false;

                    dataVersion = ACTIONS_VERSION;
                }
                return true;
            }

            /// <summary>
            /// Receives the player's lanes object, which itself holds a lanes list; each item goes
            /// to convertSLane with the same step version, and a null object counts as success.
            /// </summary>
            private bool convertLanes(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int LANES_ABILITIES_CONVERT = 16;
                    if (dataVersion < LANES_ABILITIES_CONVERT && targetVersion >= LANES_ABILITIES_CONVERT)
                    {
                        VersionerUtil.ConvertSubobjectList(dataVersion, LANES_ABILITIES_CONVERT, data, "lanes", convertSLane);
                        dataVersion = LANES_ABILITIES_CONVERT;
                    }

                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectList(dataVersion, HAND_CONVERSION_VERSION, data, "lanes", convertSLane);
                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, STEALTH_VERSION, data, "lanes", convertSLane))) return false;
                        dataVersion = STEALTH_VERSION;
                    }

                    const int ACTIONS_VERSION = 35;
                    if (dataVersion < ACTIONS_VERSION && targetVersion >= ACTIONS_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, ACTIONS_VERSION, data, "lanes", convertSLane))) return false;
                        dataVersion = ACTIONS_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts one lane's creature and enchantment; the 35 step touches only the creature,
            /// since convertLaneEnchantment has no step past 26.
            /// </summary>
            private bool convertSLane(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int LANES_ABILITIES_CONVERT = 16;
                    if (dataVersion < LANES_ABILITIES_CONVERT && targetVersion >= LANES_ABILITIES_CONVERT)
                    {
                        int localDataVersion = dataVersion;
                        VersionerUtil.ConvertSubobjectOptional(localDataVersion, LANES_ABILITIES_CONVERT, data, "creature", convertCreature);
                        VersionerUtil.ConvertSubobjectOptional(localDataVersion, LANES_ABILITIES_CONVERT, data, "enchantment", convertLaneEnchantment);

                        dataVersion = LANES_ABILITIES_CONVERT;
                    }

                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        int localDataVersion = dataVersion;
                        VersionerUtil.ConvertSubobjectOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "creature", convertCreature);
                        VersionerUtil.ConvertSubobjectOptional(localDataVersion, HAND_CONVERSION_VERSION, data, "enchantment", convertLaneEnchantment);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        int localDataVersion = dataVersion;
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "creature", convertCreature))) return false;
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "enchantment", convertLaneEnchantment))) return false;

                        dataVersion = STEALTH_VERSION;
                    }

                    const int ACTIONS_VERSION = 35;
                    if (dataVersion < ACTIONS_VERSION && targetVersion >= ACTIONS_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, ACTIONS_VERSION, data, "creature", convertCreature))) return false;
                        dataVersion = ACTIONS_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a card's abilities at 19 and 26, and the 26 step also sets revealedStealth
            /// on the card itself, overwriting any existing value.
            /// </summary>
            private bool convertSCard(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "abilities", convertSAbilities);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, STEALTH_VERSION, data, "abilities", convertSAbilities))) return false;
                        data["revealedStealth"] = "0xffffffff"; //Set all cards' bits to 1; a player's old default was maximum (not revealed), too.
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// The 16 step only raises the version, so a creature from below 16 still gets the 19
            /// step's card conversion when the target allows it.
            /// </summary>
            private bool convertCreature(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int LANES_ABILITIES_CONVERT = 16;
                    if (dataVersion < LANES_ABILITIES_CONVERT && targetVersion >= LANES_ABILITIES_CONVERT)
                    {
                        dataVersion = LANES_ABILITIES_CONVERT;
                    }

                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        // The creature's own card data sits under scard and is converted as a
                        // card.
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "scard", convertSCard))) return false;

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, STEALTH_VERSION, data, "scard", convertSCard))) return false;
                        dataVersion = STEALTH_VERSION;
                    }

                    const int ACTIONS_VERSION = 35;
                    // Folds the old actions int into StandardActions, MoveActions and extra flags
                    // bits, then drops actions; a creature without actions is left alone apart
                    // from its version.
                    if (dataVersion < ACTIONS_VERSION && targetVersion >= ACTIONS_VERSION)
                    {
                        object actionsObj;
                        if (data.TryGetValue("actions", out actionsObj))
                        {
                            // A non-int actions value fails the whole conversion.
                            if (!XDebug.Verify(actionsObj is int)) return false;

                            int actions = (int)actionsObj;
                            int flags = 0;
                            object flagsObj;
                            // Existing flags are kept and OR-ed into; if flags exists but isn't an
                            // int, Verify reports it and conversion goes on from 0, so the old
                            // value is overwritten below.
                            if (data.TryGetValue("flags", out flagsObj))
                            {
                                if (XDebug.Verify(flagsObj is int))
                                    flags = (int)flagsObj;
                            }

                            // For example, actions = 5 (bits 0 and 2) gives StandardActions = 1
                            // and MoveActions = 1 with flags unchanged; actions = 4097 has bit 0
                            // set but also 4096, so StandardActions is not added.
                            if (0 != (actions & (1 << 0)) && 0 == (actions & 4096))
                            {
                                data["StandardActions"] = 1;
                            }
                            if (0 != (actions & (1 << 2)))
                            {
                                data["MoveActions"] = 1;
                            }
                            // Bits 5, 7 and 9 map onto flag values 512, 4096 and 2048; actions =
                            // 32 with flags = 1 leaves flags = 513.
                            if (0 != (actions & (1 << 5)))
                            {
                                flags |= 512;
                            }
                            if (0 != (actions & (1 << 7)))
                            {
                                flags |= 4096;
                            }
                            if (0 != (actions & (1 << 9)))
                            {
                                flags |= 2048;
                            }
                            data["flags"] = flags;
                            // Because actions is removed after the flags are written, a second
                            // pass over this step finds nothing to fold.
                            data.Remove("actions");
                        }
                        dataVersion = ACTIONS_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a lane enchantment's card under scard at 19 and 26; as in convertCreature,
            /// the 16 step only raises the version.
            /// </summary>
            public bool convertLaneEnchantment(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int LANES_ABILITIES_CONVERT = 16;
                    if (dataVersion < LANES_ABILITIES_CONVERT && targetVersion >= LANES_ABILITIES_CONVERT)
                    {
                        dataVersion = LANES_ABILITIES_CONVERT;
                    }

                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "scard", convertSCard);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, STEALTH_VERSION, data, "scard", convertSCard))) return false;
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// A relic holds a card under scard, converted at 19 and 26; relics have no step past
            /// 26.
            /// </summary>
            private bool convertRelic(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "scard", convertSCard);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, STEALTH_VERSION, data, "scard", convertSCard))) return false;
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a modifier's card and, at the 26 step, a nested subEntity that must itself
            /// be a player modifier, which is converted by calling this method again.
            /// </summary>
            private bool convertPlayerModifier(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "scard", convertSCard);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        // By now dataVersion already reflects the 19 step above, so the nested
                        // modifier is converted only across the 26 step.
                        int localDataVersion = dataVersion;
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "scard", convertSCard))) return false;
                        Dictionary<string, object> subObject;
                        if (VersionerUtil.TryGetSubobject<Dictionary<string, object>>(data, "subEntity", out subObject))
                        {
                            string concreteClassName;
                            // A subEntity without a $type string fails the conversion.
                            if (!XDebug.Verify(VersionerUtil.TryGetSubobject<string>(subObject, "$type", out concreteClassName))) return false;
                            // The type is matched as an exact string; any other type is reported
                            // through Verify(false) and makes this method return false.
                            if (concreteClassName == "BrisaTec.Ccg.SPlayerModifier")
                            {
                                if (!XDebug.Verify(convertPlayerModifier(localDataVersion, STEALTH_VERSION, subObject))) return false;
                            }
                            else
                            {
                                XDebug.Verify(false);
                                return false;
                            }
                        }
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// The abilities object wraps another abilities entry, which convertSAbilitiesInternal
            /// handles; both levels share the 19 and 26 steps.
            /// </summary>
            private bool convertSAbilities(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, HAND_CONVERSION_VERSION, data, "abilities", convertSAbilitiesInternal);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, STEALTH_VERSION, data, "abilities", convertSAbilitiesInternal))) return false;

                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts each entry of the abilitiesOverride list as a card ability.
            /// </summary>
            private bool convertSAbilitiesInternal(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        VersionerUtil.ConvertSubobjectListOptional(dataVersion, HAND_CONVERSION_VERSION, data, "abilitiesOverride", convertSCardAbility);

                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, STEALTH_VERSION, data, "abilitiesOverride", convertSCardAbility))) return false;
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }

            /// <summary>
            /// At 19, replaces a source that matches a gathered iid with its new id and logs the
            /// change; sources not in the map are kept, and with a fresh Context the map is empty,
            /// so nothing is replaced.
            /// </summary>
            private bool convertSCardAbility(int dataVersion, int targetVersion, Dictionary<string, object> data)
            {
                if (data != null)
                {
                    const int HAND_CONVERSION_VERSION = 19; //this is handlers version but handlers and player were xposed together
                    if (dataVersion < HAND_CONVERSION_VERSION && targetVersion >= HAND_CONVERSION_VERSION)
                    {
                        string sourceString;
                        string dest;
                        // For example, if iid "a" was gathered with player index 1, a source of
                        // "a" becomes "56".
                        if (VersionerUtil.TryGetSubobject<string>(data, "source", out sourceString) && playerIdConversion.TryGetValue(sourceString, out dest))
                        {
                            XDebug.Log("Converting source in SCardAbility from [" + sourceString + "] to [" + dest + "]");
                            data["source"] = dest;
                        }
                        dataVersion = HAND_CONVERSION_VERSION;
                    }

                    const int STEALTH_VERSION = 26;
                    if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                    {
                        data["revealedStealth"] = "0xffffffff"; //Set all cards' bits to 1; a player's old default was maximum (not revealed), too.
                        dataVersion = STEALTH_VERSION;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Runs the game-level steps 7 through 50 in order on data and returns false only when a
        /// checked step fails; null data returns true with nothing done.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                const int BASIC_EDIT_VERSION = 7;
                if (dataVersion < BASIC_EDIT_VERSION && targetVersion >= BASIC_EDIT_VERSION)
                {
                    // The target here is 7, so ConvertPlayer runs only its library step and the
                    // empty id map is never read.
                    var context = new Context();
                    VersionerUtil.ConvertSubobjectList(dataVersion, BASIC_EDIT_VERSION, data, "players", context.ConvertPlayer);

                    dataVersion = BASIC_EDIT_VERSION;
                }

                const int PHASE_STATES_VERSION = 8;
                if (dataVersion < PHASE_STATES_VERSION && targetVersion >= PHASE_STATES_VERSION)
                {
                    Dictionary<string, object> phaseState;
                    // An old single PhaseState is converted with the current GamePhase string and
                    // moved into a one-item PhaseStates list; PhaseState is removed before the
                    // checks, so on either early return it is already gone.
                    if (VersionerUtil.TryGetSubobject<Dictionary<string, object>>(data, "PhaseState", out phaseState))
                    {
                        data.Remove("PhaseState");

                        if (!XDebug.Verify(data.TryGetValue("GamePhase", out var gamePhaseObj))) return false;

                        var gamePhaseStr = gamePhaseObj as string;

                        if (!XDebug.Verify(!string.IsNullOrEmpty(gamePhaseStr))) return false;

                        // If PhaseStateVersioner rejects the state, no PhaseStates list is added
                        // and the step still completes.
                        if (PhaseStateVersioner.Convert(dataVersion, PHASE_STATES_VERSION, phaseState, gamePhaseStr))
                        {
                            var list = new List<Dictionary<string, object>> { phaseState };
                            // TryAdd fails if PhaseStates already exists, which Verify reports
                            // without stopping conversion.
                            XDebug.Verify(data.TryAdd("PhaseStates", list));
                        }
                    }

                    dataVersion = PHASE_STATES_VERSION;
                }

                const int HAND_VERSION = 16;
                if (dataVersion < HAND_VERSION && targetVersion >= HAND_VERSION)
                {
                    int localDataVersion = dataVersion;
                    var context = new Context();
                    // A target of 16 stops ConvertPlayer before its 19 step, so this fresh
                    // Context's empty id map is never read.
                    VersionerUtil.ConvertSubobjectList(localDataVersion, HAND_VERSION, data, "players", context.ConvertPlayer);
                    dataVersion = HAND_VERSION;
                }

                const int SET_SEED_VERSION = 19;
                if (dataVersion < SET_SEED_VERSION && targetVersion >= SET_SEED_VERSION)
                {
                    int localDataVersion = dataVersion;
                    // Game setup is converted before the players, and each starts from the same
                    // version.
                    VersionerUtil.ConvertSubobject(localDataVersion, SET_SEED_VERSION, data, "gameSetup", GameSetupVersioner.Convert);
                    var context = new Context();
                    // GatherPlayerIds must run over every player before ConvertPlayer on the same
                    // Context, so the map is complete before any player's abilities are remapped;
                    // reversing the two calls would leave sources unconverted.
                    VersionerUtil.ConvertSubobjectList(localDataVersion, SET_SEED_VERSION, data, "players", context.GatherPlayerIds);
                    VersionerUtil.ConvertSubobjectList(localDataVersion, SET_SEED_VERSION, data, "players", context.ConvertPlayer);
                    VersionerUtil.ConvertSubobjectOptional(localDataVersion, SET_SEED_VERSION, data, "scenarioScript", ScenarioScriptVersioner.Convert);
                    dataVersion = SET_SEED_VERSION;
                }

                const int STEALTH_VERSION = 26;
                if (dataVersion < STEALTH_VERSION && targetVersion >= STEALTH_VERSION)
                {
                    int localDataVersion = dataVersion;
                    var context = new Context();
                    // From version 26 on, failures are checked and stop conversion; ConvertPlayer
                    // starts at 19 or later here, so no id gathering is needed.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(localDataVersion, STEALTH_VERSION, data, "gameSetup", GameSetupVersioner.Convert))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(localDataVersion, STEALTH_VERSION, data, "players", context.ConvertPlayer))) return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(localDataVersion, STEALTH_VERSION, data, "scenarioScript", ScenarioScriptVersioner.Convert))) return false;
                    dataVersion = STEALTH_VERSION;
                }

                const int PLAYABLE_VERSION = 29;
                if (dataVersion < PLAYABLE_VERSION && targetVersion >= PLAYABLE_VERSION)
                {
                    int localDataVersion = dataVersion;
                    var context = new Context();
                    //Setup game setup here
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(localDataVersion, PLAYABLE_VERSION, data, "gameSetup", GameSetupVersioner.Convert))) return false;
                    dataVersion = PLAYABLE_VERSION;
                }

                const int ACTIONS_VERSION = 35;
                if (dataVersion < ACTIONS_VERSION && targetVersion >= ACTIONS_VERSION)
                {
                    int localDataVersion = dataVersion;
                    var context = new Context();
                    // Players go through ConvertPlayer again only for its 35 step, which rewrites
                    // creature actions in lanes.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(localDataVersion, ACTIONS_VERSION, data, "players", context.ConvertPlayer))) return false;
                    dataVersion = ACTIONS_VERSION;
                }

                const int RUNESCAPING_VERSION = 42;
                if (dataVersion < RUNESCAPING_VERSION && targetVersion >= RUNESCAPING_VERSION)
                {
                    int localDataVersion = dataVersion;
                    // Game setup and the scenario script get their own 42 step, and game setup
                    // also a 50 step; player data has no steps past 35.
                    VersionerUtil.ConvertSubobject(localDataVersion, RUNESCAPING_VERSION, data, "gameSetup", GameSetupVersioner.Convert);
                    VersionerUtil.ConvertSubobjectOptional(localDataVersion, RUNESCAPING_VERSION, data, "scenarioScript", ScenarioScriptVersioner.Convert);

                    dataVersion = RUNESCAPING_VERSION;
                }

                const int TIMERS_VERSION = 50;
                if (dataVersion < TIMERS_VERSION && targetVersion >= TIMERS_VERSION)
                {
                    int localDataVersion = dataVersion;
                    VersionerUtil.ConvertSubobject(localDataVersion, TIMERS_VERSION, data, "gameSetup", GameSetupVersioner.Convert);

                    dataVersion = TIMERS_VERSION;
                }

            }
            // Reached after the last step the target allows, or at once for null data.
            return true;
        }
    }
}

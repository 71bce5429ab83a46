using System;
using System.Collections.Generic;
using System.Reflection;
using BrisaTec.Util;

namespace BrisaTec
{
    /// <summary>
    /// A message carries its kind (EMessage, the number that identifies it on the wire) and the
    /// token of the request it answers (0 for unsolicited messages). Subclasses add public fields,
    /// which are what gets serialized.
    /// </summary>
    public class NetMessage
    {
        public EMessage EMessage;
        public ulong Token;

        protected NetMessage(EMessage emessage)
        {
            EMessage = emessage;
        }

        protected NetMessage(EMessage emessage, ulong token)
        {
            EMessage = emessage;
            Token = token;
        }

        public override string ToString()
        {
            return string.Format("{0}({1}, token {2}) {3}", GetType().Name, EMessage, Token, Json.Write(this));
        }

        //----------------------------------------------------
        // Registry: which class a received message id is read as
        //----------------------------------------------------

        private static Dictionary<EMessage, Type> receivedTypes;
        private static readonly object registryLock = new object();

        /// <summary>
        /// The class a message of this id that arrives at the client is read as, or null for an
        /// id no declared message uses. Several classes can share an id (a request and its reply):
        /// the one meant for the client wins, i.e. a *_FeCl class, then one without a direction
        /// suffix, never a *_ClFe / *_ClFl class unless it is the only one.
        /// </summary>
        public static Type GetReceivedType(EMessage emessage)
        {
            lock (registryLock)
            {
                if (receivedTypes == null)
                {
                    receivedTypes = buildReceivedTypes();
                }
                Type type;
                receivedTypes.TryGetValue(emessage, out type);
                return type;
            }
        }

        /// <summary>
        /// Same-id classes without a direction suffix whose winner cannot be told from the name.
        /// </summary>
        private static readonly Dictionary<EMessage, string> clientBoundByName = new Dictionary<EMessage, string>
        {
            { EMessage.Hello, "GreetingsMessage" },
            { EMessage.GetPlayerData, "PlayerDataMessage" },
            { EMessage.LoginWithReconnectToken, "ReconnectResponseMessage" },
        };

        private static Dictionary<EMessage, Type> buildReceivedTypes()
        {
            var result = new Dictionary<EMessage, Type>();
            var ranks = new Dictionary<EMessage, int>();
            foreach (Type type in typeof(NetMessage).Assembly.GetTypes())
            {
                if (type.IsAbstract || type.ContainsGenericParameters || !typeof(NetMessage).IsAssignableFrom(type) || type == typeof(NetMessage))
                {
                    continue;
                }
                ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (ctor == null)
                {
                    continue;
                }
                NetMessage sample;
                try
                {
                    sample = (NetMessage)ctor.Invoke(null);
                }
                catch (Exception e)
                {
                    XDebug.LogWarning("NetMessage registry: cannot create {0}: {1}", type.Name, e.Message);
                    continue;
                }

                int rank = receiveRank(type, sample.EMessage);
                int previous;
                // equal ranks: the ordinal first name wins, so the choice does not depend on reflection order
                if (!ranks.TryGetValue(sample.EMessage, out previous) || rank > previous
                    || (rank == previous && string.CompareOrdinal(type.Name, result[sample.EMessage].Name) < 0))
                {
                    ranks[sample.EMessage] = rank;
                    result[sample.EMessage] = type;
                }
            }
            return result;
        }

        private static int receiveRank(Type type, EMessage emessage)
        {
            string name = type.Name;
            string preferred;
            if (clientBoundByName.TryGetValue(emessage, out preferred) && name == preferred)
            {
                return 4;
            }
            if (name.EndsWith("_FeCl", StringComparison.Ordinal))
            {
                // a plain reply beats its specialised subclasses (SocialAction_FeCl over SocialActionChallenge_FeCl)
                return type.BaseType == typeof(NetMessage) ? 3 : 2;
            }
            if (name.EndsWith("_ClFe", StringComparison.Ordinal) || name.EndsWith("_ClFl", StringComparison.Ordinal))
            {
                return 0;
            }
            return 1;
        }
    }
}

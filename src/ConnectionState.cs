/*
 * Steps of the client's link to the server, from connecting and the hello exchange through several
 * login variants to logged in or out, plus standalone and maintenance states.
 */
using UnityEngine;

using BrisaTec;



namespace BrisaTec.Ccg
{
    public enum ConnectionState
    {
        None,
        Connecting,
        Reconnecting,
        ConnectFailed,
        Connected,
        SendingHello,
        ReceivedHelloResponse,
        LoggingIn,
        LoggingInTFA,
        LoggingInReconnect,
        LoggedIn,
        LoggedOut,
        StandAlone,
        MaintenanceMode,
    };
}

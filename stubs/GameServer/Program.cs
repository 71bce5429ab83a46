// Stand-in for the game's server, run as a program of its own: serves on 127.0.0.1 until stopped.
using System.Reflection;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg.ServerStandIn
{
    /// <summary>
    /// Usage: GameServer [--port N] [--level N] [--maintenance STATUS] [--announcement TITLE TEXT].
    /// Prints the URLs to give the client and its accounts, then serves until Ctrl+C. --level sets
    /// the accounts' player level (Two-Headed Giant opens at 4, Ranked at 5); --maintenance takes the
    /// game down for maintenance (the login shows STATUS); --announcement is the server's
    /// announcement the main menu shows. One account asks for a two-factor code at login.
    /// </summary>
    public static class Program
    {
        /// <summary>The code twofactor@example.com's login asks for.</summary>
        public const int TwoFactorCode = 246810;

        static int Main(string[] args)
        {
            int port = 0;
            int i = Array.IndexOf(args, "--port");
            if (i >= 0 && i + 1 < args.Length && !int.TryParse(args[i + 1], out port))
            {
                Console.Error.WriteLine("--port takes a number");
                return 2;
            }
            int level = 0;
            i = Array.IndexOf(args, "--level");
            if (i >= 0 && (i + 1 >= args.Length || !int.TryParse(args[i + 1], out level)))
            {
                Console.Error.WriteLine("--level takes a number");
                return 2;
            }
            i = Array.IndexOf(args, "--maintenance");
            if (i >= 0 && i + 1 >= args.Length)
            {
                Console.Error.WriteLine("--maintenance takes the status text");
                return 2;
            }
            string maintenance = i >= 0 ? args[i + 1] : null;
            i = Array.IndexOf(args, "--announcement");
            if (i >= 0 && i + 2 >= args.Length)
            {
                Console.Error.WriteLine("--announcement takes a title and a text");
                return 2;
            }
            int announcement = i;
            // The shared rules code asks ClientController for the server's time (loot tables) and
            // tells it of ranking changes. With no client in this program, a ClientController that
            // never runs (a dormant prefab's) is the one it reaches, answering with this machine's clock.
            ClientController host = EngineLoop.CreatePrefab("ClientController", typeof(ClientController)).GetComponent<ClientController>();
            typeof(GlobalSingleton<ClientController>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, host);
            using (var server = new GameServer(port))
            {
                Console.WriteLine("Game server stand-in on {0}", server.BaseUrl);
                Console.WriteLine("  -SiteConfigUrl {0} -MaintenanceModeStatusUrl {1}", server.SiteConfigUrl, server.MaintenanceStatusUrl);
                Console.WriteLine("  account: {0} / {1}", GameServer.Email, GameServer.Password);
                // Online play pairs accounts: more players for a second client (1v1) or four (2v2).
                for (int n = 2; n <= 4; n++)
                    Console.WriteLine("  account: {0} / {1}", server.CreateAccount("player" + n + "@example.com", GameServer.Password, "Player" + n).Email, GameServer.Password);
                GameServer.Account twoFactor = server.CreateAccount("twofactor@example.com", GameServer.Password, "TwoFactor");
                server.TwoFactorCodes[twoFactor] = TwoFactorCode;
                Console.WriteLine("  account: {0} / {1}, two-factor code {2}", twoFactor.Email, GameServer.Password, TwoFactorCode);
                server.IsGameAvailable = maintenance == null;
                server.MaintenanceStatus = maintenance;
                if (announcement >= 0)
                    server.Announcement = new TitleTextPair(args[announcement + 1], args[announcement + 2]);
                if (level > 0)
                    foreach (GameServer.Account account in server.Accounts)
                        account.Player.Level = level;
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}

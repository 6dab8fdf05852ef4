/*
 * Enforces a maximum ping on game servers by warning, then kicking or temporarily banning, players
 * whose ping stays too high. On load, the settings are read, or generated by console prompts the
 * first time, and a one-second timer is started that calls the tick handler for every server. Each
 * server keeps a seconds counter keyed by its endpoint; once per configured interval, connected
 * players past the grace period with ping above the limit are handled. Each player's failed-check
 * count is kept as an additional property on the client. The load method must run before any tick,
 * since it sets the settings and the manager.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;

namespace PingLimiter
{
    /// <summary>
    /// Settings saved and loaded by the configuration handler under the name returned by Name().
    /// </summary>
    class Configuration : IBaseConfiguration
    {
        public int MaxPing { get; set; }
        public bool ExcludePrivileged { get; set; }
        public int SecondsBetweenChecks { get; set; }
        public int ChecksNeeded { get; set; }
        public int GracePeriod { get; set; }
        public string Warning { get; set; }
        public string KickMessage { get; set; }
        public bool IgnoreZombiePlayers { get; set; }
        public bool tempBan { get; set; }

        public IBaseConfiguration Generate()
        {
            MaxPing = Utilities.PromptInt("What should be the maximum allowed ping?", null, 0, 350, 150);
            ExcludePrivileged = Utilities.PromptBool("Should Privileged be excluded from the check?", null, true);
            SecondsBetweenChecks = Utilities.PromptInt("How many seconds should there be between each check?", null, 10, 30, 20);
            // The allowed time with high ping is about this count times SecondsBetweenChecks, e.g.
            // 6 × 20 = 120 seconds.
            ChecksNeeded = Utilities.PromptInt("How often is a player allowed to fail the ping check before he gets kicked?", "The seconds between each check multiplied by this will be the total amount of time a player is allowed to have a high ping before he gets kicked.", 1, 18, 6);
            GracePeriod = Utilities.PromptInt("How long must a Player be connected before we check his ping?", null, 0, 30, 15);
            // The warning substitutes only {MaxPing}; the kick message also substitutes
            // {CurrentPing}.
            Warning = Utilities.PromptString("What message should be shown as a warning to a player with high ping?", null, "Your Ping is too high! (Max. {MaxPing})");
            KickMessage = Utilities.PromptString("What message should be shown as kick reasons to a player that got kicked for high ping?", null, "Your Ping is too high! (Cur. {CurrentPing}ms / Max. {MaxPing}ms)");
            IgnoreZombiePlayers = Utilities.PromptBool("Ignore players on Zombie Servers?", null, true);
            tempBan = Utilities.PromptBool("Issue a temporary ban instead of just kicking?", null, true);
            return this;
        }

        /// <summary>
        /// Must match the name passed to GetConfigurationHandler in the plugin constructor so both
        /// refer to the same settings.
        /// </summary>
        string IBaseConfiguration.Name() => nameof(PingLimiter);
    }

    public static class ExtensionMethods
    {
        static List<string> _ZMGameTypes = new List<string>() { "zclassic", "zstandard", "zcleansed", "zgrief" };

        public static bool IsZombieServer(this Server server)
        {
            // The gametype is lowercased before lookup, so "ZClassic" on T6 counts as a zombie
            // server; any other game never does.
            if (server.GameName == Server.Game.T6 && _ZMGameTypes.Contains(server.Gametype.ToLower()))
                return true;

            return false;
        }
    }

    public class PingLimiter : IPlugin
    {
        string IPlugin.Name => "Ping Limiter";
        /// <summary>
        /// Builds a float from the assembly version, e.g. version 1.2 gives 1 + 2 / 10 = 1.2.
        /// </summary>
        float IPlugin.Version => Assembly.GetExecutingAssembly().GetName().Version.Major + Assembly.GetExecutingAssembly().GetName().Version.Minor / 10.0f;
        string IPlugin.Author => "[XYZ] Example Author";

        private Configuration Config;
        private readonly IConfigurationHandler<Configuration> _configurationHandler;
        /// <summary>
        /// Seconds elapsed per server, keyed by server endpoint and updated on every tick.
        /// </summary>
        private Dictionary<long, byte> count = new Dictionary<long, byte>();
        private IManager manager;
        private System.Timers.Timer _timer;

        public PingLimiter(IConfigurationHandlerFactory configurationHandlerFactory)
        {
            _configurationHandler = configurationHandlerFactory.GetConfigurationHandler<Configuration>(nameof(PingLimiter));
        }

        Task IPlugin.OnEventAsync(GameEvent E, Server S) => Task.CompletedTask;

        Task IPlugin.OnLoadAsync(IManager manager)
        {
            if (_configurationHandler.Configuration() == null)
            {
                // Runs the interactive prompts only when no saved settings exist, then saves the
                // result.
                _configurationHandler.Set((Configuration)new Configuration().Generate());
                _configurationHandler.Save();
            }

            Config = _configurationHandler.Configuration();

            this.manager = manager;
            // Fires every 1000 ms and repeats because AutoReset is true; each tick counts as one
            // second.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += _timerOnTick;
            _timer.AutoReset = true;
            _timer.Start();

            Assembly assembly = GetType().Assembly;
            AssemblyMetadataAttribute commitAttribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == "GitHash");
            string message = "Loaded " + ((IPlugin)this).Name + " (" + assembly.GetName().Version.ToString() + "+" + commitAttribute?.Value + ") by " + ((IPlugin)this).Author + " in IW4MAdmin (" + this.manager.Version + ")!";
            this.manager.GetLogger(0).WriteVerbose(message);
            return Task.CompletedTask;
        }

        private void _timerOnTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            foreach (var server in manager.GetServers())
            {
                ((IPlugin)this).OnTickAsync(server);
            }
        }

        Task IPlugin.OnTickAsync(Server S)
        {
            // Returning here also leaves the server's counter unchanged, so ignored zombie servers
            // are never checked.
            if (S.IsZombieServer() && Config.IgnoreZombiePlayers)
                return Task.CompletedTask;

            byte currentTick;
            // A server seen for the first time starts at 1.
            if (!count.TryGetValue(S.EndPoint, out currentTick))
                currentTick = 1;

            // With SecondsBetweenChecks 20, the check runs when a stored count of 20 is read; the
            // count then restarts at 1 and is stored as 2 below.
            if (currentTick % Config.SecondsBetweenChecks == 0)
            {
                currentTick = 1;

                // All three conditions must hold; a player at exactly MaxPing or exactly
                // GracePeriod is not counted.
                IEnumerable<EFClient> clients = S.GetClientsAsList().Where(x => x.State.Equals(EFClient.ClientState.Connected) && x.Ping > Config.MaxPing && x.ConnectionLength > Config.GracePeriod);

                foreach (EFClient client in clients)
                {
                    // With ExcludePrivileged on, clients at Trusted level or above are never warned or
                    // removed here.
                    if (!Config.ExcludePrivileged || client.Level < Data.Models.Client.EFClient.Permission.Trusted)
                    {
                        HandleHighPingClient(client);
                    }
                }
            }

            // Store the advanced count, adding an entry for a new server endpoint.
            currentTick++;

            if (count.ContainsKey(S.EndPoint))
                count[S.EndPoint] = currentTick;
            else
                count.Add(S.EndPoint, currentTick);

            return Task.CompletedTask;
        }

        private Task HandleHighPingClient(EFClient player)
        {
            // A reported ping of exactly 999 is skipped, without a warning and without raising the
            // count.
            if (player.Ping == 999)
                return Task.CompletedTask;

            byte failedChecks = player.GetAdditionalProperty<byte>("PingLimiter_FailedChecks");

            // With ChecksNeeded 6 and a count starting at 0, a player is warned on six checks
            // (counts 0 to 5) and removed on the seventh, when the count is 6.
            if (failedChecks >= Config.ChecksNeeded)
            {
                string message = Config.KickMessage.Replace("{MaxPing}", Config.MaxPing.ToString()).Replace("{CurrentPing}", player.Ping.ToString());

                if (Config.tempBan)
                {
                    player.CurrentServer.Logger.WriteInfo($"Banning player {player.Name}({player}) now for his high ping of {player.Ping}!");
                    // The ban lasts three minutes and is issued by the server's own admin client.
                    player.TempBan(message, new TimeSpan(0, 3, 0), Utilities.IW4MAdminClient(player.CurrentServer));
                }
                else
                {
                    player.CurrentServer.Logger.WriteInfo($"Kicking player {player.Name}({player}) now for his high ping of {player.Ping}!");
                    player.Kick(message, Utilities.IW4MAdminClient(player.CurrentServer));
                }
            }
            else
            {
                failedChecks++;

                player.Tell(Config.Warning.Replace("{MaxPing}", Config.MaxPing.ToString()));

                player.CurrentServer.Logger.WriteInfo($"Increasing warnings of player {player.Name} for his high ping of {player.Ping}");

                // Save the raised count on the client so the next check reads it back.
                player.SetAdditionalProperty("PingLimiter_FailedChecks", failedChecks);
            }

            return Task.CompletedTask;
        }

        Task IPlugin.OnUnloadAsync()
        {
            // Stops the per-second ticks; the counters stay in the dictionary.
            _timer.Dispose();
            return Task.CompletedTask;
        }
    }
}

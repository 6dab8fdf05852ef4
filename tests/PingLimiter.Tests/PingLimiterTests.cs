/*
 * xUnit tests that drive the PingLimiter plug-in through the stub host. Each test writes a
 * Settings record as the plug-in's JSON configuration file, loads the plug-in on a Manager, seats
 * clients on a Server and calls OnTickAsync. It then checks two things: the failed-check count the
 * plug-in stores on each client, and the console lines captured in a StringWriter. Every test
 * reads and writes the same settings file on disk. A test that passes settings as null therefore
 * sees whatever file is already there, or none.
 */
using System.Text.Json;
using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using Xunit;

namespace PingLimiter.Tests
{
    /// <summary>
    /// Property names and defaults mirror the plug-in's configuration so System.Text.Json
    /// round-trips them. The positional order is what the expected record in the first test relies
    /// on.
    /// </summary>
    public record Settings(int MaxPing = 150, bool ExcludePrivileged = true, int SecondsBetweenChecks = 1, int ChecksNeeded = 1, int GracePeriod = 15,
        string Warning = "{CurrentPing} over {MaxPing}", string KickMessage = "{CurrentPing}/{MaxPing}", bool IgnoreZombiePlayers = true, bool tempBan = false);

    public class PingLimiterTests
    {
        /// <summary>
        /// This is the path the stub JsonConfigurationHandler builds for the name PingLimiter, so a
        /// file written here is what the plug-in reads at load.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "Configuration", "PingLimiter.json");
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// xUnit makes a new class instance per test, so each test starts with an empty client list
        /// on endpoint 1.
        /// </summary>
        private readonly Server _server = new Server { EndPoint = 1, Logger = new ConsoleLogger() };

        public PingLimiterTests()
        {
            // Redirecting the console makes every Tell, Kick and TempBan line from the stub logger
            // land in _output, where assertions search for it.
            Console.SetOut(_output);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        }

        /// <summary>
        /// With null settings the file is left as it is, so a missing file makes the plug-in
        /// prompt. Only the servers passed here are returned by GetServers: tests that tick by hand
        /// pass none, while the timer test passes _server.
        /// </summary>
        private static IPlugin Load(Settings settings, params Server[] managed)
        {
            if (settings != null)
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
            IPlugin plugin = new PingLimiter(new ConfigurationHandlerFactory());
            plugin.OnLoadAsync(new Manager(managed)).Wait();
            return plugin;
        }

        /// <summary>
        /// The defaults give a Connected User with 60 seconds on the server, which is past the
        /// default 15-second grace period. Naming a client "P" plus its ping lets output lines
        /// identify it.
        /// </summary>
        private EFClient Seat(int ping, EFClient.Permission level = EFClient.Permission.User, int connectedSeconds = 60,
            EFClient.ClientState state = EFClient.ClientState.Connected, Server server = null)
        {
            server ??= _server;
            var client = new EFClient { Name = "P" + ping, Ping = ping, Level = level, ConnectionTime = DateTime.UtcNow.AddSeconds(-connectedSeconds), State = state, CurrentServer = server };
            server.Clients.Add(client);
            return client;
        }

        /// <summary>
        /// Yields 0 when the plug-in never stored the key, because the stub returns default for a
        /// missing property.
        /// </summary>
        private static byte Failures(EFClient client) => client.GetAdditionalProperty<byte>("PingLimiter_FailedChecks");

        /// <summary>
        /// Each call is one tick on the client's own server, so per-server counters advance only
        /// for that server.
        /// </summary>
        private static void Tick(IPlugin plugin, EFClient client, int times = 1)
        {
            for (int i = 0; i < times; i++)
                plugin.OnTickAsync(client.CurrentServer);
        }

        [Fact]
        public void FirstStartAsksAndSavesThenLaterStartReadsWithoutAsking()
        {
            File.Delete(SettingsFile);
            // The answers go in prompt order. 400 is asked again because the expected MaxPing is
            // 200. A blank line keeps true for ExcludePrivileged. Then come 12 seconds, 3 checks
            // and 5 seconds of grace, a blank line that keeps the default warning, "Bye" as the
            // kick message, and n for both zombie and temp-ban questions.
            Console.SetIn(new StringReader("400\n200\n\n12\n3\n5\n\nBye\nn\nn\n"));
            Load(null);

            Assert.Equal(new Settings(200, true, 12, 3, 5, "Your Ping is too high! (Max. {MaxPing})", "Bye", false, false),
                JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)));
            // The load message must carry a four-part version followed by a plus sign and a hex
            // suffix.
            Assert.Matches(@"Loaded Ping Limiter \(\d+\.\d+\.\d+\.\d+\+[0-9a-f]*\) by ", _output.ToString());

            // The output is cleared so that the second load's output is checked on its own.
            _output.GetStringBuilder().Clear();
            EFClient player = Seat(201);
            // With 12 seconds between checks, the check fires on the 12th tick, and ping 201 is
            // above the saved MaxPing of 200.
            Tick(Load(null), player, 12);
            // A question mark in the output would mean a prompt was printed, so its absence shows
            // the saved file was read.
            Assert.DoesNotContain("?", _output.ToString());
            Assert.Contains("P201 was told: Your Ping is too high! (Max. 200)", _output.ToString());
        }

        [Fact]
        public void TimerWarnsThenKicksHighPingPlayerAndLeavesOthersAlone()
        {
            // No Tick is called here: the loop waits up to 50 times 100 ms, about 5 seconds, for
            // the plug-in's own timer to remove the slow player.
            EFClient slow = Seat(300), fast = Seat(50);
            Load(new Settings(), _server);

            for (int i = 0; i < 50 && slow.State == EFClient.ClientState.Connected; i++)
                Thread.Sleep(100);

            // In the warning only {MaxPing} is filled in and {CurrentPing} stays literal, while
            // the kick message below fills both, giving 300/150.
            Assert.Contains("P300 was told: {CurrentPing} over 150", _output.ToString());
            Assert.Contains("P300 was kicked by Host: 300/150", _output.ToString());
            Assert.Equal(0, Failures(fast));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void OnlyConnectedPlayersAboveMaxPingPastGracePeriodAreWarned(bool excludePrivileged)
        {
            EFClient user = Seat(300), trusted = Seat(301, EFClient.Permission.Trusted);
            // These are passed by: ping equal to the limit (150 is not above 150), ping 999, 5
            // seconds connected (inside the 15-second grace period) and a client still Connecting.
            EFClient[] passedBy = { Seat(150), Seat(999), Seat(302, connectedSeconds: 5), Seat(303, state: EFClient.ClientState.Connecting) };

            Tick(Load(new Settings(ExcludePrivileged: excludePrivileged)), user);

            Assert.All(passedBy, client => Assert.Equal(0, Failures(client)));
            // A Trusted client is counted only when ExcludePrivileged is false.
            Assert.Equal(excludePrivileged ? 0 : 1, Failures(trusted));
            Assert.Equal(1, Failures(user));
        }

        [Fact]
        public void FirstCheckComesOnTheConfiguredTickForEachServerApart()
        {
            // The second server is never given to Manager, yet ticking it directly still makes the
            // plug-in check it under its own counter.
            EFClient first = Seat(300), second = Seat(300, server: new Server { EndPoint = 2, Logger = new ConsoleLogger() });
            IPlugin plugin = Load(new Settings(SecondsBetweenChecks: 3));

            // With SecondsBetweenChecks 3, two ticks on each server give no check. The third tick
            // on the first server checks it, giving (1, 0). The second server's third tick then
            // checks it too.
            Tick(plugin, first, 2);
            Tick(plugin, second, 2);
            Tick(plugin, first);
            Assert.Equal((1, 0), (Failures(first), Failures(second)));
            Tick(plugin, second);
            Assert.Equal(1, Failures(second));
        }

        /// <summary>
        /// TempBan's three-minute length prints as 00:03:00 through TimeSpan formatting.
        /// </summary>
        [Theory, InlineData(true, "temp-banned for 00:03:00 by "), InlineData(false, "kicked by ")]
        public void PlayerIsRemovedOnTheFailedCheckAfterChecksNeeded(bool tempBan, string removal)
        {
            EFClient player = Seat(300);
            IPlugin plugin = Load(new Settings(ChecksNeeded: 2, tempBan: tempBan));

            // With ChecksNeeded 2, two failed checks leave the count at 2 and the player
            // Connected. The third failed check removes the player.
            Tick(plugin, player, 2);
            Assert.Equal((2, EFClient.ClientState.Connected), (Failures(player), player.State));
            Tick(plugin, player);
            Assert.Equal(EFClient.ClientState.Disconnecting, player.State);
            // The removal's origin is the host client, named Host in the stub.
            Assert.Contains($"P300 was {removal}{Utilities.IW4MAdminClient(_server).Name}: 300/150", _output.ToString());
        }

        [Theory]
        [InlineData(Server.Game.T6, "ZClassic", true, 0)]
        [InlineData(Server.Game.T6, "zgrief", false, 1)]
        [InlineData(Server.Game.IW4, "zclassic", true, 1)]
        public void ZombieServersArePassedByOnlyOnT6WhenIgnored(Server.Game game, string gametype, bool ignoreZombies, int failures)
        {
            EFClient player = Seat(300);
            (_server.GameName, _server.Gametype) = (game, gametype);

            Tick(Load(new Settings(IgnoreZombiePlayers: ignoreZombies)), player);

            Assert.Equal(failures, Failures(player));
        }
    }
}

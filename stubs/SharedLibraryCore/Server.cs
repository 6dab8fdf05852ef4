// Stand-in for the host program's SharedLibraryCore, written from the plug-in's calls.
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;

namespace SharedLibraryCore
{
    public class GameEvent
    {
    }

    public class Server
    {
        public enum Game { IW4, T6 }

        public long EndPoint { get; set; }
        public Game GameName { get; set; }
        public string Gametype { get; set; }
        public ILogger Logger { get; set; }
        public List<EFClient> Clients { get; } = new List<EFClient>();

        public IList<EFClient> GetClientsAsList() => Clients.ToList();
    }
}

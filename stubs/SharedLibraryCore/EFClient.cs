// Stand-in for the host program's SharedLibraryCore, written from the plug-in's calls: a client and the host's actions on it.
namespace Data.Models.Client
{
    public class EFClient
    {
        public enum Permission { Guest, User, Trusted, Administrator, Console }

        public Permission Level { get; set; }
    }
}

namespace SharedLibraryCore.Database.Models
{
    public class EFClient : Data.Models.Client.EFClient
    {
        public enum ClientState { Connecting, Connected, Disconnecting }

        private readonly Dictionary<string, object> _additionalProperties = new Dictionary<string, object>();

        public ClientState State { get; set; }
        public string Name { get; set; }
        public int Ping { get; set; }
        public DateTime ConnectionTime { get; set; } = DateTime.UtcNow;
        public int ConnectionLength => (int)(DateTime.UtcNow - ConnectionTime).TotalSeconds;
        public Server CurrentServer { get; set; }

        public T GetAdditionalProperty<T>(string name) => _additionalProperties.TryGetValue(name, out object value) ? (T)value : default;

        public void SetAdditionalProperty(string name, object value) => _additionalProperties[name] = value;

        public override string ToString() => $"{Name} ({Level})";

        public void Tell(string message) => CurrentServer.Logger.WriteInfo($"{Name} was told: {message}");

        public void Kick(string reason, EFClient origin) => Remove($"kicked by {origin.Name}", reason);

        public void TempBan(string reason, TimeSpan length, EFClient origin) => Remove($"temp-banned for {length} by {origin.Name}", reason);

        private void Remove(string action, string reason)
        {
            CurrentServer.Logger.WriteInfo($"{Name} was {action}: {reason}");
            State = ClientState.Disconnecting;
        }
    }
}

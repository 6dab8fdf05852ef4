// Stand-in for the host program's SharedLibraryCore: the host's side that the example and the tests use.
using System.Text.Json;
using SharedLibraryCore.Interfaces;

namespace SharedLibraryCore
{
    public class Manager : IManager
    {
        private readonly IList<Server> _servers;

        public Manager(IList<Server> servers) => _servers = servers;

        public IList<Server> GetServers() => _servers;

        public string Version => "stand-in 1.0";

        public ILogger GetLogger(long serverId) => new ConsoleLogger();
    }

    public class ConsoleLogger : ILogger
    {
        public void WriteVerbose(string message) => Console.WriteLine($"{DateTime.Now:T} [VERBOSE] {message}");

        public void WriteInfo(string message) => Console.WriteLine($"{DateTime.Now:T} [INFO] {message}");
    }

    public class ConfigurationHandlerFactory : IConfigurationHandlerFactory
    {
        public IConfigurationHandler<T> GetConfigurationHandler<T>(string name) => new JsonConfigurationHandler<T>(name);
    }

    public class JsonConfigurationHandler<T> : IConfigurationHandler<T>
    {
        private readonly string _path;
        private T _configuration;

        public JsonConfigurationHandler(string name)
        {
            _path = Path.Combine(AppContext.BaseDirectory, "Configuration", name + ".json");
            if (File.Exists(_path))
                _configuration = JsonSerializer.Deserialize<T>(File.ReadAllText(_path));
        }

        public T Configuration() => _configuration;

        public void Set(T configuration) => _configuration = configuration;

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonSerializer.Serialize(_configuration, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

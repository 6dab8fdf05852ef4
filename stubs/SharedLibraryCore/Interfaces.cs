// Stand-in for the host program's SharedLibraryCore, written from the plug-in's calls.
namespace SharedLibraryCore.Interfaces
{
    public interface IPlugin
    {
        string Name { get; }
        float Version { get; }
        string Author { get; }
        Task OnLoadAsync(IManager manager);
        Task OnUnloadAsync();
        Task OnEventAsync(GameEvent gameEvent, Server server);
        Task OnTickAsync(Server server);
    }

    public interface IManager
    {
        IList<Server> GetServers();
        string Version { get; }
        ILogger GetLogger(long serverId);
    }

    public interface ILogger
    {
        void WriteVerbose(string message);
        void WriteInfo(string message);
    }

    public interface IBaseConfiguration
    {
        IBaseConfiguration Generate();
        string Name();
    }

    public interface IConfigurationHandler<T>
    {
        T Configuration();
        void Set(T configuration);
        void Save();
    }

    public interface IConfigurationHandlerFactory
    {
        IConfigurationHandler<T> GetConfigurationHandler<T>(string name);
    }
}

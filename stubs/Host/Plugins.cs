// Stand-in for the host program: what a plug-in needs to be found, configured and created.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Lets a plug-in add its services to the host's container.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates from the container once all services are in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in lives: its assembly folder, its content folder and the root plug-in folder.</summary>
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir, string rootPluginDir)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
            RootPluginFolder = new PluginFolder(rootPluginDir);
            Spec = new PluginSpec();
        }

        public string AssemblyDir { get; }
        public string ContentDir { get; }
        public PluginFolder RootPluginFolder { get; }
        public PluginSpec Spec { get; }
    }

    /// <summary>The plug-in's description as the host read it.</summary>
    public class PluginSpec
    {
    }

    public interface ISpecFile
    {
        string Path { get; }
    }

    public class SpecFile : ISpecFile
    {
        public SpecFile(string path) => Path = path;
        public string Path { get; }
    }

    /// <summary>A folder of the plug-in; items are files found in it by name.</summary>
    public class PluginFolder
    {
        private readonly string _path;

        public PluginFolder(string path) => _path = path;

        public T GetItem<T>(string name) where T : class, ISpecFile
        {
            var file = System.IO.Path.Combine(_path, name);
            if (!File.Exists(file))
                throw new FileNotFoundException($"Plug-in item \"{name}\" not found.", file);
            return (T)(ISpecFile)new SpecFile(file);
        }
    }
}

// Stand-in for the host's plug-in loading types.
namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates once its plug-in's services are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Describes a loaded plug-in package.</summary>
    public class PluginSpec
    {
        public string Name { get; set; }
    }

    /// <summary>One plug-in's folders: where its assembly lies and where it keeps its own files.</summary>
    public class PluginContext
    {
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
        public PluginSpec Spec { get; set; }
    }
}

// Stand-in for the host platform's architecture layer: the kernel with the elements the host
// registers, element paths, architecture elements and the base class of device functions.
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using DD.VisualMachine;

namespace DD.VisualMachine
{
    /// <summary>
    /// The host's kernel: its domain and the elements it registered.
    /// </summary>
    public class Kernel
    {
        public Kernel(string domainId)
        {
            DomainId = domainId;
        }

        public string DomainId { get; }

        public ElementsProvider ElementsProvider { get; } = new ElementsProvider();
    }

    /// <summary>
    /// Elements registered by the host under their path.
    /// </summary>
    public class ElementsProvider
    {
        private readonly Dictionary<string, object> m_Elements = new Dictionary<string, object>();

        public void Register(string path, object element)
        {
            m_Elements[path] = element;
        }

        /// <summary>
        /// The element registered under the path, or null.
        /// </summary>
        public T GetElement<T>(string path) where T : class
        {
            m_Elements.TryGetValue(path, out object element);
            return element as T;
        }
    }
}

namespace DD.VisualMachine.Tools
{
    /// <summary>
    /// Element paths: nodes "type#id" joined with "|".
    /// </summary>
    public static class ElementPath
    {
        public static string _CreateNode(string type, string id)
        {
            return type + "#" + id;
        }

        public static string _CreatePathFromNodes(string[] nodes)
        {
            return string.Join("|", nodes);
        }
    }
}

namespace ArchitectureLayer.Architecture
{
    /// <summary>
    /// An element of the host's architecture, such as a device.
    /// </summary>
    public interface IArchitectureElement
    {
        Kernel Kernel { get; }
    }
}

namespace ArchitectureLayer.Services
{
    /// <summary>
    /// Base of the functions that the host's function manager runs on an owner element.
    /// </summary>
    public abstract class FunctionService
    {
        protected readonly Kernel kernel;

        protected FunctionService(string id, string name, IArchitectureElement owner)
        {
            kernel = owner.Kernel;
        }

        /// <summary>
        /// Runs the function, as the function manager does when the user starts it.
        /// </summary>
        public bool Execute()
        {
            return ExecuteFunction();
        }

        protected abstract bool ExecuteFunction();
    }
}

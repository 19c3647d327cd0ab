// Stand-in for the host's parameter store (ParametersManager.Valorizations): a small working
// store. Models hold configurations and groups, configurations hold configurations, parameters and
// attributes, parameters hold attributes. Attribute values are really stored and converted to the
// type they hold. Elements are found by their path, "MDL#model|CFG#conf|PRM#code|ATB#attribute".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DD.VisualMachine.Tools;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Valorizations
{
    /// <summary>
    /// An element of the store, with the elements below it by their node "type#id".
    /// </summary>
    public abstract class ValorizationElement
    {
        private readonly Dictionary<string, ValorizationElement> m_Children = new Dictionary<string, ValorizationElement>();

        protected ValorizationElement(string type, string id)
        {
            Id = id;
            Node = ElementPath._CreateNode(type, id);
        }

        public string Id { get; }

        public string Node { get; }

        public IEnumerable<ValorizationElement> Children
        {
            get { return m_Children.Values; }
        }

        public T Add<T>(T child) where T : ValorizationElement
        {
            m_Children[child.Node] = child;
            return child;
        }

        public ValorizationElement GetChild(string node)
        {
            m_Children.TryGetValue(node, out ValorizationElement child);
            return child;
        }

        public IAttribute GetAttribute(string id)
        {
            return GetChild(ElementPath._CreateNode("ATB", id)) as IAttribute;
        }
    }

    /// <summary>
    /// A parameters manager: the root of its models.
    /// </summary>
    public class ParametersManagerPort : ValorizationElement
    {
        public ParametersManagerPort() : base("PM", string.Empty)
        {
        }

        public ModelElement GetModel(string id)
        {
            return GetChild(ElementPath._CreateNode("MDL", id)) as ModelElement;
        }

        /// <summary>
        /// The model, configuration, parameter, group or attribute that the path names, or null.
        /// </summary>
        public object GetElement(string path)
        {
            ValorizationElement element = this;
            foreach (string node in path.Split('|'))
            {
                element = element?.GetChild(node);
            }
            return element;
        }

        /// <summary>
        /// The attribute that the path names, or null.
        /// </summary>
        public new IAttribute GetAttribute(string path)
        {
            return GetElement(path) as IAttribute;
        }
    }

    public class ModelElement : ValorizationElement
    {
        public ModelElement(string id) : base("MDL", id)
        {
        }

        public IConfiguration GetConfiguration(string id)
        {
            return GetChild(ElementPath._CreateNode("CFG", id)) as IConfiguration;
        }

        public IGroup GetGroup(string id)
        {
            return GetChild(ElementPath._CreateNode("GRP", id)) as IGroup;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    public interface IAttribute
    {
        object AsObject();
        string AsString();
        bool AsBoolean();
        string AsHexString();

        /// <summary>
        /// Stores the value converted to the type the attribute holds; false when it cannot be.
        /// </summary>
        bool ChangeFrom(object sender, object value);
    }

    public class AttributeElement : ValorizationElement, IAttribute
    {
        private object m_Value;

        public AttributeElement(string id, object value) : base("ATB", id)
        {
            m_Value = value;
        }

        public object AsObject()
        {
            return m_Value;
        }

        public string AsString()
        {
            return Convert.ToString(m_Value, CultureInfo.InvariantCulture);
        }

        public bool AsBoolean()
        {
            return Convert.ToBoolean(m_Value, CultureInfo.InvariantCulture);
        }

        public string AsHexString()
        {
            return Convert.ToInt64(m_Value, CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture);
        }

        public bool ChangeFrom(object sender, object value)
        {
            try
            {
                m_Value = Convert.ChangeType(value, m_Value.GetType(), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return false;
            }
        }
    }
}

namespace ParametersManager.Valorizations.Parameters
{
    public interface IParameter
    {
        string Id { get; }
        IAttribute GetAttribute(string id);
    }

    public class ParameterElement : ValorizationElement, IParameter
    {
        public ParameterElement(string id) : base("PRM", id)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    public interface IConfiguration
    {
        IEnumerable<IParameter> GetParameters();
        IAttribute GetAttribute(string id);
    }

    public class ConfigurationElement : ValorizationElement, IConfiguration
    {
        public ConfigurationElement(string id) : base("CFG", id)
        {
        }

        public IEnumerable<IParameter> GetParameters()
        {
            return Children.OfType<IParameter>();
        }

    }
}

namespace ParametersManager.Valorizations.Groups
{
    public interface IGroup
    {
        /// <summary>
        /// Empties the group's members.
        /// </summary>
        void Clear();
    }

    /// <summary>
    /// A list of parameters that the user gathered, such as a "My menu".
    /// </summary>
    public class GroupElement : ValorizationElement, IGroup
    {
        public GroupElement(string id) : base("GRP", id)
        {
        }

        public List<IParameter> Members { get; } = new List<IParameter>();

        public void Clear()
        {
            Members.Clear();
        }
    }
}

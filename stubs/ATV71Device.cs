// Stand-in for the ATV71 drive and its device as the host loads them from a user's project. The
// drive is a table of registers by parameter code that reads return and writes change. The device
// sits under its communication node in a kernel that holds the function manager. Its
// DeviceParameters model holds RAM, the stored configurations 0 to 2, the display configurations
// and the "My menu" groups; its Environment model holds the project's states and device name. Its
// refresh service uploads the drive's registers into RAM.
using System;
using System.Collections.Generic;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.FM.Architecture;
using DD.SysDev.Device;
using DD.VisualMachine;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace ATV71Dtm.Drive
{
    public class ATV71DeviceBrick : DeviceBrick
    {
        private const string _FunctionsManagerPathWoDomainId = "#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string _RefreshServiceId = "RefreshConfigurationDevice";

        // Factory value, then the values of the user's project in RAM (and configuration 0),
        // configuration 1 and configuration 2; the user protected the parameters they changed.
        // CNF1 set to 1 puts the drive in multi-configuration.
        private static readonly Dictionary<string, ushort[]> s_ParameterValues = new Dictionary<string, ushort[]>
        {
            { "FCSI", new ushort[] { 64, 64, 64, 64 } },
            { "FRY", new ushort[] { 1, 1, 1, 1 } },
            { "FCS", new ushort[] { 0, 0, 0, 0 } },
            { "ETI", new ushort[] { 0, 0, 0, 0 } },
            { "SCS", new ushort[] { 0, 0, 0, 0 } },
            { "EEPS", new ushort[] { 0, 0, 0, 0 } },
            { "CST", new ushort[] { 1, 1, 1, 1 } },
            { "CNF1", new ushort[] { 0, 1, 1, 1 } },
            { "CNF2", new ushort[] { 0, 0, 0, 0 } },
            { "CHM", new ushort[] { 0, 0, 0, 0 } },
            { "CNFS", new ushort[] { 0, 0, 0, 0 } },
            { "SMAL", new ushort[] { 10, 25, 26, 27 } },
            { "SMIL", new ushort[] { 0, 5, 6, 7 } },
            { "LAC", new ushort[] { 1, 2, 3, 2 } },
            { "LTS", new ushort[] { 0, 20, 30, 40 } }
        };

        // Drive and configuration codes, read as text: "OFF" or a number.
        private static readonly string[] s_CodeParameters = { "COD", "COD2", "KEY" };

        /// <summary>
        /// The host's project: a kernel holding the function manager, and this device under its
        /// communication node, online on a drive with the project's values when synchronized.
        /// </summary>
        public static ATV71DeviceBrick _LoadProject(bool synchronized)
        {
            Kernel kernel = new Kernel("Project");
            kernel.ElementsProvider.Register(kernel.DomainId + _FunctionsManagerPathWoDomainId, new FunctionsManagerBrick());
            DeviceBrick node = new DeviceBrick("ModbusNode", kernel, null, new ParametersManagerPort());
            return new ATV71DeviceBrick(node, synchronized);
        }

        private ATV71DeviceBrick(DeviceBrick node, bool synchronized)
            : base("ATV71", node.Kernel, node, new Ps2ParametersManagerPort())
        {
            ModelElement model = ParametersManager.Add(new ModelElement(Ps2ParametersManagerPort._ModelId));
            AddConfiguration(model, Ps2ParametersManagerPort._RamConfigurationId, 1);
            foreach (Ps2ParametersManagerBrick.eConfId confId in Enum.GetValues(typeof(Ps2ParametersManagerBrick.eConfId)))
            {
                AddConfiguration(model, ConfigurationTools._ConvertPmToDriveConfiguration(confId), (int)confId + 1);
            }

            IParameter[] myMenu = { (IParameter)ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#LAC"), (IParameter)ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SMAL") };
            for (int confNum = 0; confNum <= 2; confNum++)
            {
                model.Add(new GroupElement("ParametersListDataSources.TVMenu." + confNum + "MyMenu")).Members.AddRange(myMenu);
                ConfigurationElement display = model.Add(new ConfigurationElement("UmasDisplay.Conf" + confNum));
                display.Add(new AttributeElement("UserMenu.nbItems", 1));
                for (int index = 0; index < 15; index++)
                {
                    bool userItem = index == 0;
                    display.Add(new AttributeElement("UserMenu.Item" + index, userItem ? 1 : 0));
                    display.Add(new AttributeElement("CustomParam.ADL" + index, userItem ? 8604 : 0));
                    display.Add(new AttributeElement("CustomParam.Multiplier" + index, userItem ? 60 : 1));
                    display.Add(new AttributeElement("CustomParam.Divider" + index, userItem ? 100 : 1));
                    display.Add(new AttributeElement("CustomParam.Offset" + index, 0));
                    display.Add(new AttributeElement("CustomParam.Label" + index, userItem ? "Line speed" : string.Empty));
                    display.Add(new AttributeElement("CustomParam.Unit" + index, userItem ? "m/min" : string.Empty));
                    display.Add(new AttributeElement("CustomParam.TextConfigured" + index, userItem ? "m/min" : string.Empty));
                }
            }

            ConfigurationElement states = ExtraDataParametersManager.Add(new ModelElement("Environment")).Add(new ConfigurationElement("States"));
            AddState(states.Add(new ConfigurationElement("ApplicativeStates")), "Synchronized", synchronized ? "YES" : "NO");
            ConfigurationElement deviceStates = states.Add(new ConfigurationElement("DeviceStates"));
            AddState(deviceStates, "MotorRunning", false);
            AddState(deviceStates, "CurrentInjection", false);
            AddState(deviceStates, "DeviceControledByPS3", false);
            ExtraDataParametersManager.GetModel("Environment").Add(new ConfigurationElement("ProjectInformation")).Add(new AttributeElement("DeviceName", "Conveyor 3"));

            if (synchronized)
            {
                Drive = new Dictionary<string, ushort>();
                foreach (KeyValuePair<string, ushort[]> parameter in s_ParameterValues)
                {
                    Drive.Add(parameter.Key, parameter.Value[1]);
                }
            }
            AddSynchronousDeviceService(_RefreshServiceId, inputValues =>
            {
                foreach (KeyValuePair<string, ushort> register in Drive)
                {
                    ParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + register.Key + "|ATB#Value").ChangeFrom(this, register.Value);
                }
                return new object[] { true };
            });
        }

        /// <summary>
        /// The drive attached to the device, its register values by parameter code; null when no
        /// drive answers.
        /// </summary>
        public Dictionary<string, ushort> Drive { get; }

        private static void AddConfiguration(ModelElement model, string id, int valuesColumn)
        {
            ConfigurationElement configuration = model.Add(new ConfigurationElement(id));
            foreach (KeyValuePair<string, ushort[]> parameter in s_ParameterValues)
            {
                AddParameter(configuration, parameter.Key, parameter.Value[0], parameter.Value[valuesColumn]);
            }
            foreach (string code in s_CodeParameters)
            {
                AddParameter(configuration, code, "OFF", "OFF");
            }
        }

        private static void AddParameter(ConfigurationElement configuration, string code, object factoryValue, object value)
        {
            ParameterElement parameter = configuration.Add(new ParameterElement(code));
            parameter.Add(new AttributeElement("Value", value));
            parameter.Add(new AttributeElement("FactoryValue", factoryValue));
            parameter.Add(new AttributeElement("Protection", !value.Equals(factoryValue)));
        }

        private static void AddState(ConfigurationElement configuration, string id, object value)
        {
            configuration.Add(new ParameterElement(id)).Add(new AttributeElement("value", value));
        }
    }
}

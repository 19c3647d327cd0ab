// Stand-in for the drive's parameters manager (Ps2ParametersManager): the device's parameter store
// with its configurations 0 to 2, which it resets to factory values and copies into each other, and
// the multi-configuration state and active configuration computed from the project's values.
using System;
using System.Globalization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;

namespace Ps2ParametersManager
{
    public static class Ps2ParametersManagerBrick
    {
        /// <summary>
        /// The drive's stored configurations.
        /// </summary>
        public enum eConfId
        {
            cfg_0,
            cfg_1,
            cfg_2
        }
    }

    public interface IPs2ParametersManagerPort
    {
        bool factoryResetInProgress { get; set; }

        void ResetAllConfigurations();

        bool CopyConfigurationValues(Ps2ParametersManagerBrick.eConfId from, Ps2ParametersManagerBrick.eConfId to);

        Ps2ParametersManagerBrick.eConfId GetActiveConfiguration();
    }

    public class Ps2ParametersManagerPort : ParametersManagerPort, IPs2ParametersManagerPort
    {
        public const string _ModelId = "DeviceParameters";
        public const string _RamConfigurationId = "RAM";

        public bool factoryResetInProgress { get; set; }

        public bool IsMultiConf { get; private set; }

        public bool IsMultiMotor { get; private set; }

        /// <summary>
        /// Multi-configuration is on when CNF1 or CNF2 is set, multi-motor when CHM is 1 as well.
        /// </summary>
        public void UpdateMultiConfState()
        {
            IsMultiConf = GetRamValue("CNF1") > 0 || GetRamValue("CNF2") > 0;
            IsMultiMotor = IsMultiConf && GetRamValue("CHM") == 1;
        }

        /// <summary>
        /// The configuration that CNFS selects.
        /// </summary>
        public Ps2ParametersManagerBrick.eConfId GetActiveConfiguration()
        {
            return (Ps2ParametersManagerBrick.eConfId)GetRamValue("CNFS");
        }

        /// <summary>
        /// Puts every parameter of the stored configurations back to its factory value.
        /// </summary>
        public void ResetAllConfigurations()
        {
            foreach (Ps2ParametersManagerBrick.eConfId confId in Enum.GetValues(typeof(Ps2ParametersManagerBrick.eConfId)))
            {
                foreach (IParameter parameter in GetConfiguration(confId).GetParameters())
                {
                    parameter.GetAttribute("Value").ChangeFrom(this, parameter.GetAttribute("FactoryValue").AsObject());
                }
            }
        }

        /// <summary>
        /// Copies the value of every parameter of one configuration into the other.
        /// </summary>
        public bool CopyConfigurationValues(Ps2ParametersManagerBrick.eConfId from, Ps2ParametersManagerBrick.eConfId to)
        {
            foreach (IParameter parameter in GetConfiguration(from).GetParameters())
            {
                IAttribute target = GetAttribute(ConfigurationPath(to) + "|PRM#" + parameter.Id + "|ATB#Value");
                if (target == null || !target.ChangeFrom(this, parameter.GetAttribute("Value").AsObject()))
                {
                    return false;
                }
            }
            return true;
        }

        private static string ConfigurationPath(Ps2ParametersManagerBrick.eConfId confId)
        {
            return "MDL#" + _ModelId + "|CFG#" + ConfigurationTools._ConvertPmToDriveConfiguration(confId);
        }

        private IConfiguration GetConfiguration(Ps2ParametersManagerBrick.eConfId confId)
        {
            return (IConfiguration)GetElement(ConfigurationPath(confId));
        }

        private ushort GetRamValue(string code)
        {
            IAttribute value = GetAttribute("MDL#" + _ModelId + "|CFG#" + _RamConfigurationId + "|PRM#" + code + "|ATB#Value");
            return Convert.ToUInt16(value.AsObject(), CultureInfo.InvariantCulture);
        }
    }
}

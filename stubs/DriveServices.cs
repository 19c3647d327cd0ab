// Stand-in for the drive's device services (ATV71Dtm): the Modbus service tools that read and
// write the drive's registers, the connection to the drive, the configuration ids and the host's
// function and progress bar tools.
using System;
using System.Collections.Generic;
using System.Globalization;
using ATV71Dtm.Drive;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using DD.SysDev.Architecture;
using DD.VisualMachine;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools
{
    /// <summary>
    /// Reads and writes the registers of the drive attached to the device, by parameter code.
    /// </summary>
    public class ServiceToolsModbus
    {
        public ServiceToolsModbus(string serviceId, IDeviceBrick device)
        {
            Drive = (device as ATV71DeviceBrick)?.Drive;
        }

        /// <summary>
        /// The attached drive's registers, null when no drive answers.
        /// </summary>
        public Dictionary<string, ushort> Drive { get; }

        /// <summary>
        /// The register's value as a boxed UInt16, or null when the drive does not answer.
        /// </summary>
        public object ReadFunction(IParameter parameter)
        {
            if (Drive != null && Drive.TryGetValue(parameter.Id, out ushort value))
            {
                return value;
            }
            return null;
        }

        public bool WriteFunction(IParameter parameter, UInt16 value)
        {
            if (Drive == null || !Drive.ContainsKey(parameter.Id))
            {
                return false;
            }
            Drive[parameter.Id] = value;
            return true;
        }

        public string UploadParameterValueAsString(IParameter parameter)
        {
            return Convert.ToString(ReadFunction(parameter), CultureInfo.InvariantCulture);
        }
    }

    public class ServiceToolsModbusATV71 : ServiceToolsModbus
    {
        public ServiceToolsModbusATV71(string serviceId, IDeviceBrick device) : base(serviceId, device)
        {
        }
    }
}

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    public enum LockStates
    {
        __LOCK_OFF,
        __LOCK_ON
    }

    public static class ConfigurationTools
    {
        public static class ConfigurationId
        {
            public const string __NONE = "No";
            public const string __RUNNING = "RAM";
        }

        /// <summary>
        /// The id of the project configuration that holds a stored configuration of the drive.
        /// </summary>
        public static string _ConvertPmToDriveConfiguration(Ps2ParametersManagerBrick.eConfId confId)
        {
            return "Conf" + (int)confId;
        }
    }

    public static class ServiceTools
    {
        /// <summary>
        /// The link to the drive, opened on a configuration with the given lock state.
        /// </summary>
        public class ConnectionManagerTool
        {
            private readonly ServiceToolsModbus m_Tools;

            public ConnectionManagerTool(ServiceToolsModbus tools, LockStates lockState)
            {
                m_Tools = tools;
            }

            /// <summary>
            /// False when no drive answers.
            /// </summary>
            public bool Connect(string confId)
            {
                return m_Tools.Drive != null;
            }

            public void Disconnect()
            {
                // The stand-in's link holds nothing to close.
            }
        }

        public static class ProgressIndicator
        {
            public static void _HideStatusProgressBar(Kernel kernel)
            {
                // The stand-in host has no status bar.
            }
        }
    }

    public static class FunctionsManagerTools
    {
        // The stand-in host keeps no list of running functions.
        public static void _ActivateFunction(Kernel kernel, string path)
        {
        }

        public static void _DeactivateFunction(Kernel kernel, string path)
        {
        }
    }
}

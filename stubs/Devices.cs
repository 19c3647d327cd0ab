// Stand-in for the host's device topology (DD.SysDev): devices with their parameter stores, their
// parent and sub devices, and the synchronous services they offer by id.
using System;
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using DD.VisualMachine;
using ParametersManager.Valorizations;

namespace DD.SysDev.Architecture
{
    public interface IDeviceBrick : IArchitectureElement
    {
        /// <summary>
        /// The device's parameters.
        /// </summary>
        ParametersManagerPort ParametersManager { get; }

        /// <summary>
        /// The project's data about the device, such as its Environment model.
        /// </summary>
        ParametersManagerPort ExtraDataParametersManager { get; }

        IDeviceBrick ParentDevice { get; }

        Dictionary<string, IDeviceBrick> SubDevices { get; }

        bool SynchronousServiceExists(string serviceId);

        bool InitSynchronousDeviceService(string serviceId);

        object[] ExecuteSynchronousDeviceService(string serviceId, object[] inputValues);

        void EndSynchronousDeviceService(string serviceId);
    }
}

namespace DD.SysDev.Device
{
    using DD.SysDev.Architecture;

    public class DeviceBrick : IDeviceBrick
    {
        private readonly Dictionary<string, Func<object[], object[]>> m_Services = new Dictionary<string, Func<object[], object[]>>();

        /// <summary>
        /// A device of the project, added to its parent's sub devices.
        /// </summary>
        public DeviceBrick(string id, Kernel kernel, DeviceBrick parent, ParametersManagerPort parametersManager)
        {
            Kernel = kernel;
            ParametersManager = parametersManager;
            ParentDevice = parent;
            parent?.SubDevices.Add(id, this);
        }

        public Kernel Kernel { get; }

        public ParametersManagerPort ParametersManager { get; }

        public ParametersManagerPort ExtraDataParametersManager { get; } = new ParametersManagerPort();

        public IDeviceBrick ParentDevice { get; }

        public Dictionary<string, IDeviceBrick> SubDevices { get; } = new Dictionary<string, IDeviceBrick>();

        public bool SynchronousServiceExists(string serviceId)
        {
            return m_Services.ContainsKey(serviceId);
        }

        public bool InitSynchronousDeviceService(string serviceId)
        {
            return SynchronousServiceExists(serviceId);
        }

        public object[] ExecuteSynchronousDeviceService(string serviceId, object[] inputValues)
        {
            return m_Services[serviceId](inputValues);
        }

        public void EndSynchronousDeviceService(string serviceId)
        {
            // A synchronous service of the stand-in holds nothing between its calls.
        }

        protected void AddSynchronousDeviceService(string serviceId, Func<object[], object[]> service)
        {
            m_Services[serviceId] = service;
        }
    }
}

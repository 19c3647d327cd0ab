using System;
using System.Collections.Generic;
using System.Linq;
using ATV71Dtm.Drive;
using ATV71FactorySettings;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;

namespace ATV71FactorySettingsExample
{
    /// <summary>
    /// Does the host's part: loads the ATV71 device of a project, online on its drive or offline,
    /// runs the factory settings function on it and prints what the run changed.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1 || (args[0] != "online" && args[0] != "offline"))
            {
                Console.Error.WriteLine("usage: ATV71FactorySettingsExample.exe online|offline");
                return 2;
            }

            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(args[0] == "online");
            Dictionary<string, string> before = ReadValues(device);

            bool result = new ATV71FactorySettingsFunction(device).Execute();

            Console.WriteLine("Function result: " + result);
            Dictionary<string, string> after = ReadValues(device);
            foreach (KeyValuePair<string, string> value in after.Where(value => before[value.Key] != value.Value))
            {
                Console.WriteLine(value.Key + ": " + before[value.Key] + " -> " + value.Value);
            }
            return 0;
        }

        /// <summary>
        /// Every attribute value and group size of the project, and every register of the drive.
        /// </summary>
        private static Dictionary<string, string> ReadValues(ATV71DeviceBrick device)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            ReadValues(device.ParametersManager, string.Empty, values);
            ReadValues(device.ExtraDataParametersManager, string.Empty, values);
            foreach (KeyValuePair<string, ushort> register in device.Drive ?? new Dictionary<string, ushort>())
            {
                values.Add("Drive " + register.Key, register.Value.ToString());
            }
            return values;
        }

        private static void ReadValues(ValorizationElement element, string path, Dictionary<string, string> values)
        {
            foreach (ValorizationElement child in element.Children)
            {
                string childPath = path + (path.Length > 0 ? "|" : string.Empty) + child.Node;
                if (child is IAttribute attribute)
                {
                    values.Add(childPath, attribute.AsString());
                }
                else if (child is GroupElement group)
                {
                    values.Add(childPath, group.Members.Count + " members");
                }
                ReadValues(child, childPath, values);
            }
        }
    }
}

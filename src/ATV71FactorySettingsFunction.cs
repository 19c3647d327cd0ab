/*
 * Runs either a factory-settings reset or a configuration save for an ATV71 drive, on the
 * connected drive and on the project's local parameter model. ExecuteFunction is the entry point.
 * InitializeStates reads the synchronized, command and running states, and AskForFactorySettings
 * lets the user fill m_FactorySettingsOption through modal dialogs. ExecuteFactorySettings then
 * takes one of two paths. Online, it writes FCSI, FRY, FCS or SCS to the drive and polls ETI or
 * EEPS. Offline, it changes the local attributes directly. The offline path and the online save
 * path both end in LocalFactorySettings, which applies the choice to the local configurations. A
 * failing step returns false after storing a title and text with SetMessage, and MessageProcess
 * shows that text once the wait dialog is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71FunctionsTools;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using DD.SysDev.Device;
using GuiTools.UITools.Gui.SFServices;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using DD.VisualMachine;
using DD.VisualMachine.Tools;
using System.Globalization;
using System.Threading;


namespace ATV71FactorySettings
{
    /// <summary>
    /// Each run starts in ExecuteFunction. InitializeStates and AskForFactorySettings fill the
    /// state fields below at the start of a run, and the later steps read them, so those two must
    /// run first.
    /// </summary>
    public class ATV71FactorySettingsFunction : FunctionService
    {
        #region CONSTANTS

        /// <summary>
        /// Both identifiers share the same text. _ServiceId is also the CFG node of the two static
        /// function paths and the service id handed to the Modbus tools.
        /// </summary>
        public const string _FunctionModelId = "ATV71FactorySettingsFunction";
        public const string _ServiceId = "ATV71FactorySettingsFunction";

        /// <summary>
        /// Group ids of the customized display menu for configurations 0, 1 and 2.
        /// ResetPersonalizationInfo clears either the first only or all three.
        /// </summary>
        private const string myMenuGroupConf0 = "ParametersListDataSources.TVMenu.0MyMenu";
        private const string myMenuGroupConf1 = "ParametersListDataSources.TVMenu.1MyMenu";
        private const string myMenuGroupConf2 = "ParametersListDataSources.TVMenu.2MyMenu";

        /// <summary>
        /// Attribute name prefixes under the UmasDisplay.ConfN configurations.
        /// ResetPersonalizationInfo appends an item index from 0 to 14, so Multiplier with index 3
        /// addresses CustomParam.Multiplier3; noItem is used without an index.
        /// </summary>
        private const string noItem = "UserMenu.nbItems";
        private const string menuItem = "UserMenu.Item";
        private const string ParamAddress = "CustomParam.ADL";
        private const string Multiplier = "CustomParam.Multiplier";
        private const string Divider = "CustomParam.Divider";
        private const string Offset = "CustomParam.Offset";
        private const string CustomizedPrmLabel = "CustomParam.Label";
        private const string CustomizedPrmUnit = "CustomParam.Unit";
        private const string UnitCfg = "CustomParam.TextConfigured";

        private const string ATTRIBUTE_VALUE = "Value";
        /// <summary>
        /// Full attribute paths, looked up first on this device's extra data and then on the parent
        /// device's. The synchronized path is read as an enumeration compared with
        /// ATTRIBUTE_ENUM_YES, and the other state paths are read as booleans.
        /// </summary>
        private const string ATTRIBUTE_SYNCHRONIZED_PATH = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        private const string ATTRIBUTE_MOTOR_RUNNING_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#MotorRunning|ATB#value";
        private const string ATTRIBUTE_CURRENT_INJECTION_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#CurrentInjection|ATB#value";
        private const string ATTRIBUTE_COMMAND_ACTIVE_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string ATTRIBUTE_DEVICE_NAME_PATH = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
        private const string ATTRIBUTE_ENUM_YES = "YES";
        private const string _fm_path_wo_DomainId = "#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string _DeviceRefreshServiceId = "RefreshConfigurationDevice";
        /// <summary>
        /// Text a COD or COD2 value shows when no code is set. IsConfOrDriveLocked treats it, and
        /// the text ON, as code _NoProtectionCodeValue.
        /// </summary>
        private const string _NoProtectionCode = "OFF";
        private const ushort _NoProtectionCodeValue = 0;
        /// <summary>
        /// Polling limits in milliseconds. DoFactorySettingsChecking reads ETI every 100 ms for
        /// about 7000 ms, so at most about 70 reads, and DoBackupChecking reads EEPS every 30 ms
        /// for about 500 ms, roughly 17 reads.
        /// </summary>
        private const int _WaitTimeForFactorySettingsCompletion = 7000;
        private const int _WaitTimeBetweenFactorySettingsCompletionChecks = 100;
        private const int _WaitTimeForBackupCompletion = 500;
        private const int _WaitTimeBetweenBackupCompletionChecks = 30;
        private const string _DriveFunctionsModelId = "DEV#DriveFunctions";
        
        #endregion

        #region  VARIABLES

        /// <summary>
        /// Set by InitializeStates on each run and used only to raise factoryResetInProgress while
        /// ExecuteFunction runs. It stays null when the parameters manager is not an
        /// IPs2ParametersManagerPort, and then the flag is skipped.
        /// </summary>
        private IPs2ParametersManagerPort parametersManager = null;

        /// <summary>
        /// Last title and text stored by SetMessage. Only m_Text is displayed, and MessageProcess
        /// shows nothing while it is empty.
        /// </summary>
        private string m_Title = string.Empty;
        private string m_Text = string.Empty;
        /// <summary>
        /// Success text chosen by whichever branch ran, passed to SetMessage at the end of
        /// ExecuteFactorySettings.
        /// </summary>
        private string m_resultText = string.Empty;

        /// <summary>
        /// Concrete manager captured at construction. ResetPersonalizationInfo uses it for
        /// UpdateMultiConfState, IsMultiConf and IsMultiMotor, and the as cast leaves it null for
        /// any other manager type.
        /// </summary>
        private readonly Ps2ParametersManagerPort m_ParametersManager;

        public static readonly string _FactorySettingsFunctionPath;
        public static readonly string _RefreshConfigurationFunctionPath;

        private readonly IDeviceBrick m_DeviceBrick;
        private readonly FunctionsManagerBrick m_functionManager;

        /// <summary>
        /// Run states read by InitializeStates. m_IsConnected selects the online or offline path,
        /// and m_IsCommandActive makes the command link close before the online reset and reopen
        /// afterwards. m_IsDeviceRunning is true when the motor runs or current is injected, and it
        /// blocks the online reset.
        /// </summary>
        private bool m_IsConnected = false;
        /// <summary>
        /// Device name attribute cached by InitializeStates. ResetDeviceNameInfo empties it during
        /// a macro-configuration reset of all parameters.
        /// </summary>
        private IAttribute deviceNameAttrib;
        private bool m_IsCommandActive = false;
        private bool m_IsDeviceRunning = false;
        /// <summary>
        /// Receives the lockState out value of IsConfOrDriveLocked; true stops the reset.
        /// </summary>
        private bool _LockState = false;

        /// <summary>
        /// Modbus helper for reads, writes and uploads against the connected drive, also passed to
        /// each ConnectionManagerTool.
        /// </summary>
        private ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools.ServiceToolsModbus m_Servicetools;
        /// <summary>
        /// Options edited by ATV71FactorySettingsMainPanel: the chosen action, factory-settings
        /// type, concerned parameters and backup choice. AskForFactorySettings also fills in the
        /// multi-configuration flags and the active configuration before showing the panel.
        /// </summary>
        protected ATV71FactorySettingsOptions m_FactorySettingsOption;
        #endregion

        /// <summary>
        /// Builds both function paths once per type from an MDL node and a CFG node. Both use
        /// _ServiceId as the CFG node and differ only in the model. ExecuteFactorySettings
        /// activates _RefreshConfigurationFunctionPath around the sub-device refresh.
        /// </summary>
        static ATV71FactorySettingsFunction()
        {
            _FactorySettingsFunctionPath = ElementPath._CreatePathFromNodes(new string[]
            {
                ElementPath._CreateNode("MDL", _DriveFunctionsModelId),
                ElementPath._CreateNode("CFG", _ServiceId)
            });
            _RefreshConfigurationFunctionPath = ElementPath._CreatePathFromNodes(new string[]
            {
                ElementPath._CreateNode("MDL", "SystemFunctions"),
                ElementPath._CreateNode("CFG", _ServiceId)
            });
        }

        /// <summary>
        /// The direct cast throws InvalidCastException when the owner is not an IDeviceBrick, while
        /// the as cast just leaves m_ParametersManager null. The functions manager is found by
        /// prefixing the kernel domain id to the fixed module path, and ShowSafetyDialogBox depends
        /// on it.
        /// </summary>
        public ATV71FactorySettingsFunction(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, _ServiceId, serviceOwner)
        {
            m_DeviceBrick = (IDeviceBrick)serviceOwner;
            m_ParametersManager = m_DeviceBrick.ParametersManager as Ps2ParametersManager.Ps2ParametersManagerPort;
            m_Servicetools = new ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools.ServiceToolsModbusATV71(ATV71FactorySettingsFunction._ServiceId, m_DeviceBrick);
            m_FactorySettingsOption = new ATV71FactorySettingsOptions();

            m_functionManager = m_DeviceBrick.Kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(m_DeviceBrick.Kernel.DomainId + _fm_path_wo_DomainId);
        }

        protected override bool ExecuteFunction()
        {
            // Stays true when the user cancels the dialogs, so a cancelled run returns true with
            // no change and no message.
            bool resultOk = true;
            try
            {
                // Must run first: the flags it sets decide the online or offline path, and it
                // assigns parametersManager before the flag below is raised.
                InitializeStates();

                if (AskForFactorySettings())
                {
                    if (parametersManager != null)
                    {
                        // Raised before any write and lowered in the outer finally, so the flag is
                        // cleared even when a dialog or a step throws.
                        parametersManager.factoryResetInProgress = true;
                    }
                    // We should execute the same actions if connected on line or off line
                    PleaseDialogBoxManager dialogBoxManager = new PleaseDialogBoxManager((DeviceBrick)m_DeviceBrick);
                    dialogBoxManager.LaunchWaitDialogBox();
                    // The wait dialog is closed even if ExecuteFactorySettings throws.
                    try
                    {
                        resultOk = resultOk && ExecuteFactorySettings();
                    }
                    finally
                    {
                        dialogBoxManager.CloseWaitDialogBox();
                    }
                    // Runs after the wait dialog has closed. It shows the text from the last
                    // SetMessage for both outcomes, whatever success holds.
                    MessageProcess(resultOk);

                    // Reopens the command link that ExecuteFactorySettings closes online. It runs
                    // whenever the command was active at the start and the service exists,
                    // including after a failed reset.
                    if (m_IsCommandActive && m_DeviceBrick.SynchronousServiceExists("ConnectCommandService"))
                    {
                        m_DeviceBrick.ExecuteSynchronousDeviceService("ConnectCommandService", new object[0]);
                    }
                }
            }
            finally
            {
                if (parametersManager != null)
                {
                    parametersManager.factoryResetInProgress = false;
                }
            }

            return resultOk;
        }
        #region Factory Settings

        /// <summary>
        /// Returns true only after every step of the chosen branch has succeeded; it then resets
        /// FCS locally and stores the success message. A failing step stores its own error message,
        /// closes the connection when online and returns false at once, so later steps never run on
        /// a partial result.
        /// </summary>
        protected bool ExecuteFactorySettings()
        {
            ushort _FCSIValue = 0;
            // Local parameter model, used after an online reset of all parameters. It is null when
            // the manager is of another type, and that local reset is then skipped.
            IPs2ParametersManagerPort m_PM = m_DeviceBrick.ParametersManager as IPs2ParametersManagerPort;
            if (m_IsConnected)
            {
                // Connection opened with the lock off. This same object is disconnected on every
                // return of the online branch.
                ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool connection =
                  new ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool(m_Servicetools,
                  ATV71Dtm.Drive.DeviceServices.Common.Tools.LockStates.__LOCK_OFF);

                bool connectionSuccess = connection.Connect(
                ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId.__RUNNING);

                // Every check below needs the connection. m_IsDeviceRunning was read before the
                // user dialogs and is not read again here.
                if (connectionSuccess)
                {
                    // Device should not be running
                    if (m_IsDeviceRunning)
                    {
                        SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_DEVICE_IS_RUNNING);
                        connection.Disconnect();
                        return false;
                    }

                    // in case of PS3 store command, close the link to deactivate the command message
                    if (m_IsCommandActive && m_DeviceBrick.SynchronousServiceExists("DisconnectCommandService"))
                    {
                        m_DeviceBrick.ExecuteSynchronousDeviceService("DisconnectCommandService", new object[0]);
                    }

                    // check the drive and configuration locking
                    if (IsConfOrDriveLocked(m_IsConnected, out _LockState))
                    {
                        // Reached when the lock state could be read. Online, m_IsConnected is
                        // true, so the call above checked the configuration lock by uploading CST.
                        if (_LockState)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_DEVICE_LOCK);
                            connection.Disconnect();
                            return false;
                        }
                    }
                    else
                    {
                        // A false return from IsConfOrDriveLocked means CST could not be read or
                        // parsed, and it ends in the unknown-error message.
                        SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_UNKNOWN);
                        connection.Disconnect();
                        return false;
                    }

                    // The option's action picks the factory reset sequence or the EEPROM save
                    // sequence. For a reset, order matters on the drive: FCSI selects the source,
                    // FRY the concerned parameters, FCS starts the reset, and ETI is then polled
                    // until it ends.
                    if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
                    {
                        // Perform factory setting choice
                        if (DoFactorySettingsType(out _FCSIValue) == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_FACTORY_SETTINGS);
                            connection.Disconnect();
                            return false;
                        }

                        if (DoFactoryImpact() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_FACTORY_SETTINGS);
                            connection.Disconnect();
                            return false;
                        }

                        if (DoLaunchFactory() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_FACTORY_SETTINGS);
                            connection.Disconnect();
                            return false;
                        }

                        if (DoFactorySettingsChecking() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_DEVICE_STATUS, ATV71FactorySettings.Properties.Resources.ERROR_FACTORY_SETTINGS);
                            connection.Disconnect();
                            return false;
                        }

                        // Reset the personnalization and all configurations when all parameters are concerned
                        if ((m_PM != null) && m_FactorySettingsOption.CpConcernedParameters
                            .ToString().Contains(ATV71FactorySettingsOptions.eConcernedParameters.cpAllParameters.ToString()))
                        {
                            // Reached only when the text form of CpConcernedParameters contains
                            // the name of cpAllParameters and the local model is an
                            // IPs2ParametersManagerPort.
                            Stopwatch stopWatch = new Stopwatch();
                            stopWatch.Start();
                            // After the drive reset, the project is reset offline too. The
                            // personalization and all configurations are cleared only when that
                            // offline reset succeeds, and a failure ends in its error message.
                            if (DoOfflineFactoryResetForAllConfigurations())
                            {
                                ResetPersonalizationInfo();
                                m_PM.ResetAllConfigurations();
                            }
                            else
                            {
                                connection.Disconnect();
                                return false;
                            }
                            stopWatch.Stop();
                        }

                        // Set before the sub-device refresh, so the final SetMessage reports
                        // factory-settings success.
                        m_resultText = ATV71FactorySettings.Properties.Resources.TEXT_FCS_SUCCESS;
                    }
                    else
                    {
                        // Perform factory setting Save
                        if (DoBackupChoosing() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_EEPROM_SAVING, ATV71FactorySettings.Properties.Resources.ERROR_EEPROM_SAVING);
                            connection.Disconnect();
                            return false;
                        }

                        if (DoBackupChecking() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_EEPROM_SAVING, ATV71FactorySettings.Properties.Resources.ERROR_EEPROM_SAVING);
                            connection.Disconnect();
                            return false;
                        }

                        if (LocalFactorySettings() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_EEPROM_SAVING, ATV71FactorySettings.Properties.Resources.ERROR_EEPROM_SAVING);
                            connection.Disconnect();
                            return false;
                        }
                        // Reached after SCS got the backup choice, EEPS reported the save as done,
                        // and LocalFactorySettings copied the active local configuration to the
                        // chosen one.
                        m_resultText = ATV71FactorySettings.Properties.Resources.TEXT_SAVE_SUCCESS;
                    }


                    // Refresh sub devices
                    ATV71Dtm.Drive.DeviceServices.Common.Tools.FunctionsManagerTools._ActivateFunction(kernel, _RefreshConfigurationFunctionPath);
                    // The refresh function is activated just before the refresh and deactivated in
                    // finally, so it never stays active if a sub-device throws. The walk starts at
                    // the parent device, so all of the parent's sub-devices are visited, and its
                    // result does not change the value returned here.
                    try
                    {
                        _RefreshSubDevices(m_DeviceBrick.ParentDevice);
                    }
                    finally
                    {
                        ATV71Dtm.Drive.DeviceServices.Common.Tools.FunctionsManagerTools._DeactivateFunction(kernel, _RefreshConfigurationFunctionPath);
                    }
                    // Hides the status progress bar once the refresh has ended, before the
                    // connection is closed.
                    ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ProgressIndicator._HideStatusProgressBar(kernel);
                }

                // Also reached when the connection fails, which ends in an error.
                connection.Disconnect();
                // connectionSuccess is false only when Connect failed. The connected branch
                // returned earlier on any error, so falling through with true means success.
                if (connectionSuccess == false)
                {
                    SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_UNKNOWN);
                    return false;
                }
            }
            else
            {
                // Offline, false selects the drive lock check on COD/COD2 against KEY. If the lock
                // state cannot be determined, every step is skipped and the method fails.
                if (IsConfOrDriveLocked(false, out _LockState))
                {
                    // Unlocked offline: FCSI, FRY and FCS are set on the local model, then
                    // LocalFactorySettings applies the chosen action to the local configurations.
                    // For a save action the first three steps change nothing and succeed.
                    if (_LockState == false)
                    {
                        // Perform factory setting choice

                        if (DoOfflineFactorySettingsType(_FCSIValue) == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                            return false;
                        }

                        if (DoOfflineFactoryImpact() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                            return false;
                        }

                        if (DoOfflineLaunchFactory() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                            return false;
                        }

                        if (LocalFactorySettings() == false)
                        {
                            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                            return false;
                        }
                    }
                    else
                    {
                        // A locked drive ends here with the configuration-lock title and text.
                        SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_CONFLOCK, ATV71FactorySettings.Properties.Resources.ERROR_CONFIG_LOCK);
                        return false;
                    }
                }
                else
                {
                    SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_UNKNOWN);
                    return false;
                }
            }

            // Reset FCS after the factory settings procedure
            ResetFcsValue();
            // Show success message
            SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_SUCCESS, m_resultText);
            // Reaching this point means the chosen branch succeeded. The result of ResetFcsValue
            // above does not change the value returned.
            return true;
        }

        /// <summary>
        /// Repeats the offline FCSI, FRY and FCS steps on the local model after an online reset of
        /// all parameters. Each failure stores the local-factory-settings error and returns false,
        /// and the caller then skips the personalization and configuration reset.
        /// </summary>
        private bool DoOfflineFactoryResetForAllConfigurations()
        {
            // Passed by value and reset inside DoOfflineFactorySettingsType, so this 0 only fills
            // the argument.
            ushort _FCSIValue = 0;

            // Perform factory setting choice

            if (DoOfflineFactorySettingsType(_FCSIValue) == false)
            {
                SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS,
                    ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                return false;
            }

            if (DoOfflineFactoryImpact() == false)
            {
                SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS,
                    ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                return false;
            }

            if (DoOfflineLaunchFactory() == false)
            {
                SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS,
                    ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                return false;
            }

            return true;
        }
        #endregion

        #region Get AttributeValues

        /// <summary>
        /// Read once per run, before the dialogs. Each lookup falls back to the parent device when
        /// this device lacks the attribute, and a missing attribute yields false or null.
        /// </summary>
        private void InitializeStates()
        {
            // Get synchronized state
            m_IsConnected = GetBooleanEnumerateAttribute(ATTRIBUTE_SYNCHRONIZED_PATH);

            m_IsCommandActive = GetBooleanAttribute(ATTRIBUTE_COMMAND_ACTIVE_PATH);

            // The || operator stops at the first true, so the current-injection state is read only
            // when the motor is not running.
            m_IsDeviceRunning = GetBooleanAttribute(ATTRIBUTE_MOTOR_RUNNING_PATH) || GetBooleanAttribute(ATTRIBUTE_CURRENT_INJECTION_PATH);

            // The current field value is passed in, but GetAttribute replaces it with a fresh
            // lookup, or with null when neither device has the attribute.
            deviceNameAttrib = GetAttribute(deviceNameAttrib, ATTRIBUTE_DEVICE_NAME_PATH);

            parametersManager = m_DeviceBrick.ParametersManager as IPs2ParametersManagerPort;

        }


        /// <summary>
        /// Same two-level lookup as the boolean helpers: this device's extra data first, then the
        /// parent's when there is a parent. The attribute argument is overwritten before use, and
        /// both final branches return its value.
        /// </summary>
        private IAttribute GetAttribute(IAttribute attribute, string in_AttributePath)
        {
            attribute = m_DeviceBrick.ExtraDataParametersManager.GetAttribute(in_AttributePath);

            if (attribute == null && m_DeviceBrick.ParentDevice != null)
            {
                attribute = m_DeviceBrick.ParentDevice.ExtraDataParametersManager.GetAttribute(in_AttributePath);
            }

            if (attribute != null)
            {
                return attribute;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the attribute text equals YES exactly. String == is ordinal and
        /// case-sensitive, so lowercase yes and a missing attribute both give false.
        /// </summary>
        private bool GetBooleanEnumerateAttribute(string in_AttributePath)
        {
            bool value = false;
            IAttribute isSynchAttrib = m_DeviceBrick.ExtraDataParametersManager.GetAttribute(in_AttributePath);

            if (isSynchAttrib == null && m_DeviceBrick.ParentDevice != null)
            {
                isSynchAttrib = m_DeviceBrick.ParentDevice.ExtraDataParametersManager.GetAttribute(in_AttributePath);
            }

            if (isSynchAttrib != null)
            {
                value = isSynchAttrib.AsString() == ATTRIBUTE_ENUM_YES;
            }

            return value;
        }

        /// <summary>
        /// Get boolean attribute value from a given path
        /// </summary>
        /// <param name="in_AttributePath">Attribute path</param>
        /// <returns></returns>
        private bool GetBooleanAttribute(string in_AttributePath)
        {
            // false is the default when neither device has the attribute.
            bool value = false;
            IAttribute attribute = m_DeviceBrick.ExtraDataParametersManager.GetAttribute(in_AttributePath);

            if (attribute == null && m_DeviceBrick.ParentDevice != null)
            {
                attribute = m_DeviceBrick.ParentDevice.ExtraDataParametersManager.GetAttribute(in_AttributePath);
            }

            if (attribute != null)
            {
                value = attribute.AsBoolean();
            }

            return value;
        }

        /// <summary>
        /// Execute refresh on sub devices
        /// </summary>
        /// <param name="device"></param>
        private static bool _RefreshSubDevices(IDeviceBrick device)
        {
            // Depth-first walk. A sub-device that offers the refresh service is initialized and
            // refreshed, then its own sub-devices are refreshed, and only then is its service
            // ended. Sub-devices without the service count as success, and their children are not
            // visited.
            bool success = true;
            // No input arguments are passed to the refresh service.
            object[] _Synchronous_DeviceService_InputValues = null;
            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                bool subDeviceSuccess = true;

                if (subDevice.SynchronousServiceExists(_DeviceRefreshServiceId))
                {
                    subDeviceSuccess = subDevice.InitSynchronousDeviceService(_DeviceRefreshServiceId);
                    // Kept separately because subDeviceSuccess is reused for the refresh and
                    // recursion results, while EndSynchronousDeviceService must follow every
                    // successful init.
                    bool serviceInitialized = subDeviceSuccess;
                    if (subDeviceSuccess)
                    {
                        object[] _Synchronous_DeviceService_OutputValues = subDevice.ExecuteSynchronousDeviceService(_DeviceRefreshServiceId, _Synchronous_DeviceService_InputValues);
                        // A refresh counts as successful only when the service returns a non-empty
                        // array whose first element is a boolean true. Null, empty or non-boolean
                        // output counts as failure.
                        subDeviceSuccess = false;

                        if (_Synchronous_DeviceService_OutputValues != null && _Synchronous_DeviceService_OutputValues.Length > 0)
                        {
                            if (_Synchronous_DeviceService_OutputValues[0] is bool)
                            {
                                subDeviceSuccess = (bool)_Synchronous_DeviceService_OutputValues[0];
                            }
                        }
                    }

                    if (subDeviceSuccess)
                    {
                        // Children are refreshed only after their parent refreshed successfully.
                        subDeviceSuccess = _RefreshSubDevices(subDevice);
                    }
                    if (serviceInitialized)
                    {
                        subDevice.EndSynchronousDeviceService(_DeviceRefreshServiceId);
                    }
                }

                // Same as success && subDeviceSuccess: one failure makes the whole walk false, but
                // the loop still refreshes the remaining sub-devices.
                success = !success ? false : subDeviceSuccess;
            }

            return success;
        }
        #endregion

        #region "Local Factory settings"

        /// <summary>
        /// Factory settings or save applied on the local configurations
        /// </summary>
        protected bool LocalFactorySettings()
        {
            // Stays false for any case the switches below do not handle, and also for a manager of
            // another type. Those cases include a factory type other than the three listed and the
            // bcNone backup choice, and all of them end in the local error message.
            bool result = false;

            try
            {
                // Get Ps2Modelconnector
                IPs2ParametersManagerPort m_PM = m_DeviceBrick.ParametersManager as IPs2ParametersManagerPort;
                if (m_PM != null)
                {
                    // Factory settings case

                    if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
                    {
                        // Macro-configuration resets the local model. Configuration 1 or 2 copies
                        // that stored configuration's values into configuration 0.
                        switch (m_FactorySettingsOption.FstFactorySettingsType)
                        {
                            case ATV71FactorySettingsOptions.eFactorySettingsType.fstMacroConf:
                                // Reset the device name and the personnalization for macro-configuration
                                if (m_FactorySettingsOption.CpConcernedParameters
                                    .ToString().Contains(ATV71FactorySettingsOptions.eConcernedParameters.cpAllParameters.ToString()))
                                {
                                    // The device name and personalization are cleared only when
                                    // all parameters are concerned. LAC, LTS and every
                                    // configuration are reset whatever was chosen.
                                    ResetDeviceNameInfo();
                                    ResetPersonalizationInfo();
                                }
                                ResetParametersManually();
                                m_PM.ResetAllConfigurations();
                                result = true;
                                break;

                            case ATV71FactorySettingsOptions.eFactorySettingsType.fstConfiguration1:
                                // Copy configuration 1 values to configuration 0
                                result = m_PM.CopyConfigurationValues(Ps2ParametersManagerBrick.eConfId.cfg_1, Ps2ParametersManagerBrick.eConfId.cfg_0);
                                break;

                            case ATV71FactorySettingsOptions.eFactorySettingsType.fstConfiguration2:
                                // Copy configuration 2 values to configuration 0
                                result = m_PM.CopyConfigurationValues(Ps2ParametersManagerBrick.eConfId.cfg_2, Ps2ParametersManagerBrick.eConfId.cfg_0);
                                break;
                        }

                        m_resultText = ATV71FactorySettings.Properties.Resources.TEXT_FCS_SUCCESS;
                    }
                    // Save case
                    else
                    {
                        ATV71FactorySettingsOptions.eBackupChoice bc = m_FactorySettingsOption.BcBackupChoice;
                        // bcNone leaves result false. Otherwise the active local configuration is
                        // copied to the chosen one; for example, active cfg_1 with
                        // bcConfiguration2 copies the values of cfg_1 into cfg_2.
                        if (bc != ATV71FactorySettingsOptions.eBackupChoice.bcNone)
                        {
                            Ps2ParametersManagerBrick.eConfId cloneToId = Ps2ParametersManagerBrick.eConfId.cfg_0;
                            switch (bc)
                            {
                                case ATV71FactorySettingsOptions.eBackupChoice.bcConfiguration0:
                                    cloneToId = Ps2ParametersManagerBrick.eConfId.cfg_0;
                                    break;
                                case ATV71FactorySettingsOptions.eBackupChoice.bcConfiguration1:
                                    cloneToId = Ps2ParametersManagerBrick.eConfId.cfg_1;
                                    break;
                                case ATV71FactorySettingsOptions.eBackupChoice.bcConfiguration2:
                                    cloneToId = Ps2ParametersManagerBrick.eConfId.cfg_2;
                                    break;
                            }
                            Ps2ParametersManagerBrick.eConfId cloneFromId = m_PM.GetActiveConfiguration();
                            result = m_PM.CopyConfigurationValues(cloneFromId, cloneToId);
                        }

                        m_resultText = ATV71FactorySettings.Properties.Resources.TEXT_SAVE_SUCCESS;
                    }
                }

                // A false result stores the local error text here. Callers that call SetMessage
                // afterwards replace it with their own text.
                if (result == false)
                {
                    SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_LOCAL_FACTORY_SETTINGS);
                }
            }
            catch (Exception)
            {
                // Any exception from the local model ends as false with the unknown-error text and
                // does not reach ExecuteFactorySettings.
                result = false;
                SetMessage(ATV71FactorySettings.Properties.Resources.TITLE_LOCAL_FACTORY_SETTINGS, ATV71FactorySettings.Properties.Resources.ERROR_UNKNOWN);
            }

            return result;
        }

        /// <summary>
        /// Reset Device Name Information
        /// </summary>
        private void ResetDeviceNameInfo()
        {
            // Nothing happens when InitializeStates found no device name attribute; otherwise the
            // name becomes an empty string.
            if (deviceNameAttrib != null)
            {
                deviceNameAttrib.ChangeFrom(this, "");
            }
        }

        private void ResetParametersManually()
        {

            // LAC and LTS get their factory value copied into the RAM configuration, and then into
            // the active configuration if there is one.
            List<string> parametersToBeReset = new List<string>() { "LAC", "LTS" };
            string pathBase = "MDL#DeviceParameters|CFG#RAM|PRM#";

            foreach (string paramId in parametersToBeReset)
            {
                if (m_DeviceBrick != null)
                {
                    // Both lookups use the same parameter id, and the object of the FactoryValue
                    // attribute is written as the new Value.
                    IAttribute attribute = m_DeviceBrick.ParametersManager.GetElement(pathBase + paramId + "|ATB#Value") as IAttribute;
                    IAttribute attributeFV = m_DeviceBrick.ParametersManager.GetElement(pathBase + paramId + "|ATB#FactoryValue") as IAttribute;
                    attribute.ChangeFrom(this, attributeFV.AsObject());

                    // Reset Active Configuration Value
                    ResetActiveConfigurationParameter(paramId);
                }
            }
        }

        /// <summary>
        /// Reset Personalization information
        /// </summary>
        private void ResetPersonalizationInfo()
        {
            // UpdateMultiConfState runs before the IsMultiConf and IsMultiMotor check below, so
            // that check sees the current state.
            IConfiguration genericConf = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetConfiguration("RAM");
            m_ParametersManager.UpdateMultiConfState();
            IGroup myMenuConf0 = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetGroup(myMenuGroupConf0);
            IGroup myMenuConf1 = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetGroup(myMenuGroupConf1);
            IGroup myMenuConf2 = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetGroup(myMenuGroupConf2);
            // Every parameter of the RAM configuration gets its Protection attribute set to false.
            if (genericConf != null)
            {
                foreach (IParameter parameter in genericConf.GetParameters())
                {
                    ((IAttribute)parameter.GetAttribute("Protection")).ChangeFrom(this, false);
                }
            }
            // Reset the customized display menus
            // In multi-configuration or multi-motor mode, the menus of all three
            // configurations, 0 to 2, are cleared. Otherwise only configuration 0 is
            // cleared.
            if (m_ParametersManager.IsMultiConf || m_ParametersManager.IsMultiMotor)
            {
                myMenuConf0.Clear();
                myMenuConf1.Clear();
                myMenuConf2.Clear();
                // Each configuration's menu is emptied. The item count becomes 0, and for each
                // index from 0 to 14 the item and address become 0, multiplier and divider 1,
                // offset 0, and the unit, label and configured text empty. For confNum 2 the
                // configuration id is UmasDisplay.Conf2.
                for (int confNum = 0; confNum <= 2; confNum++)
                {
                    IConfiguration conf = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetConfiguration("UmasDisplay.Conf" + confNum);
                    ((IAttribute)conf.GetAttribute(noItem)).ChangeFrom(this, 0);
                    for (int index = 0; index < 15; index++)
                    {
                        ((IAttribute)conf.GetAttribute(menuItem + index)).ChangeFrom(this, 0);
                        ((IAttribute)conf.GetAttribute(ParamAddress + index)).ChangeFrom(this, 0);
                        ((IAttribute)conf.GetAttribute(Multiplier + index)).ChangeFrom(this, 1);
                        ((IAttribute)conf.GetAttribute(Divider + index)).ChangeFrom(this, 1);
                        ((IAttribute)conf.GetAttribute(Offset + index)).ChangeFrom(this, 0);
                        ((IAttribute)conf.GetAttribute(CustomizedPrmUnit + index)).ChangeFrom(this, string.Empty);
                        ((IAttribute)conf.GetAttribute(CustomizedPrmLabel + index)).ChangeFrom(this, string.Empty);
                        ((IAttribute)conf.GetAttribute(UnitCfg + index)).ChangeFrom(this, string.Empty);
                    }
                }
            }
            else
            {
                myMenuConf0.Clear();
                IConfiguration conf = m_DeviceBrick.ParametersManager.GetModel("DeviceParameters").GetConfiguration("UmasDisplay.Conf0");
                ((IAttribute)conf.GetAttribute(noItem)).ChangeFrom(this, 0);
                // Same 15-item reset as above, applied to UmasDisplay.Conf0 only.
                for (int index = 0; index < 15; index++)
                {
                    ((IAttribute)conf.GetAttribute(menuItem + index)).ChangeFrom(this, 0);
                    ((IAttribute)conf.GetAttribute(ParamAddress + index)).ChangeFrom(this, 0);
                    ((IAttribute)conf.GetAttribute(Multiplier + index)).ChangeFrom(this, 1);
                    ((IAttribute)conf.GetAttribute(Divider + index)).ChangeFrom(this, 1);
                    ((IAttribute)conf.GetAttribute(Offset + index)).ChangeFrom(this, 0);
                    ((IAttribute)conf.GetAttribute(CustomizedPrmUnit + index)).ChangeFrom(this, string.Empty);
                    ((IAttribute)conf.GetAttribute(CustomizedPrmLabel + index)).ChangeFrom(this, string.Empty);
                    ((IAttribute)conf.GetAttribute(UnitCfg + index)).ChangeFrom(this, string.Empty);
                }
            }
        }

        /// <summary>
        /// Resets the values in active configuration . if no config is active no changes will be happened
        /// </summary>
        /// <param name="paramId">PRM id</param>
        private void ResetActiveConfigurationParameter(string paramId)
        {
            // ActiveConf holds the configuration id set by AskForFactorySettings, and the text No
            // skips the write. The value always comes from the RAM factory value and goes into the
            // active configuration's copy of the parameter.
            if (m_DeviceBrick != null)
            {
                if (!m_FactorySettingsOption.ActiveConf.Equals("No"))
                {
                    if (paramId != null)
                    {
                        string attributePath = "MDL#DeviceParameters|CFG#" + m_FactorySettingsOption.ActiveConf + "|PRM#" + paramId + "|ATB#Value";
                        string attributeFVPath = "MDL#DeviceParameters|CFG#RAM|PRM#" + paramId + "|ATB#FactoryValue";
                        IAttribute attribute = m_DeviceBrick.ParametersManager.GetElement(attributePath) as IAttribute;
                        IAttribute attributeFV = m_DeviceBrick.ParametersManager.GetElement(attributeFVPath) as IAttribute;
                        attribute.ChangeFrom(this, attributeFV.AsObject());
                    }
                }
            }
        }

        /// <summary>
        /// Factory settings dialog
        /// </summary>
        /// <returns></returns>
        private bool AskForFactorySettings()
        {
            // Loops until the user either cancels the main panel, which returns false, or confirms
            // both it and the safety screen, which returns true. Declining the safety screen shows
            // the main panel again with the options as they were left.
            bool cancelQuestion = false;
            bool okPressed = false;

            IPs2ParametersManagerPort m_PM = m_DeviceBrick.ParametersManager as IPs2ParametersManagerPort;
            IParameter cnf1;
            UInt16 cnf1Value = 0;
            IParameter cnf2;
            UInt16 cnf2Value = 0;
            IParameter chm;
            UInt16 chmValue = 0;
            // The multi-configuration flags and the active configuration are reset before CNF1,
            // CNF2 and CHM are read, so values from an earlier run never carry over.
            m_FactorySettingsOption.IsInMultiConf = false;
            m_FactorySettingsOption.IsInMultimotor = false;
            m_FactorySettingsOption.ActiveConf = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId.__NONE;

            // Read CNF1 and CNF2 parameter
            cnf1 = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF1") as IParameter;
            cnf2 = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF2") as IParameter;
            chm = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CHM") as IParameter;

            // A missing parameter leaves its value at 0. Convert.ToUInt16 throws when the value is
            // not a number or lies outside 0 to 65535.
            if (cnf1 != null)
            {
                // Convert string to Ushort 
                cnf1Value = Convert.ToUInt16(((IAttribute)cnf1.GetAttribute(ATTRIBUTE_VALUE)).AsObject(), CultureInfo.InvariantCulture);
            }

            if (cnf2 != null)
            {
                // Convert string to Ushort 
                cnf2Value = Convert.ToUInt16(((IAttribute)cnf2.GetAttribute(ATTRIBUTE_VALUE)).AsObject(), CultureInfo.InvariantCulture);
            }
            if (chm != null)
            {
                // Convert string to Ushort 
                chmValue = Convert.ToUInt16(((IAttribute)chm.GetAttribute(ATTRIBUTE_VALUE)).AsObject(), CultureInfo.InvariantCulture);
            }
            // Multi-configuration holds when CNF1 or CNF2 is non-zero, and multi-motor also needs
            // CHM to equal 1. For example, CNF1 0, CNF2 2 and CHM 1 set both flags, while CNF1 and
            // CNF2 both 0 leave both false whatever CHM is.
            if (cnf1Value > 0 || cnf2Value > 0)
            {
                m_FactorySettingsOption.IsInMultiConf = true;
                if (chmValue == 1)
                {
                    m_FactorySettingsOption.IsInMultimotor = true;
                }
            }
            // ActiveConf comes from the local model's active configuration, converted to the drive
            // id form that ResetActiveConfigurationParameter uses in its path.
            m_FactorySettingsOption.ActiveConf = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools._ConvertPmToDriveConfiguration(m_PM.GetActiveConfiguration());
            while (!cancelQuestion)
            {
                // The options object is handed to the panel, which edits it in place; only mrOk
                // continues.
                okPressed = (ModalResult.mrOk == ATV71FactorySettingsMainPanel.ShowModal(
                              new object[] { m_FactorySettingsOption },
                              kernel));

                if (okPressed)
                {
                    cancelQuestion = ShowSafetyDialogBox();
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private bool ShowSafetyDialogBox()
        {
            // The dialog counts as confirmed only when it returns a non-empty array whose first
            // element prints as 1. Null, empty or any other value means not confirmed.
            object[] parameters = m_functionManager.DisplayComplexDialogBoxNoBorder(
                "SafetyScreenId");

            bool result =
                parameters != null
                && parameters.Length > 0
                && parameters[0].ToString() == "1";

            return result;
        }

        #endregion

        #region DeviceTested

        /// <summary>
        /// Pressing factory settings should be not possible on confLock and driveLock
        /// </summary>
        /// <param name="confOrDrive">True : confLock false : driveLock</param>
        /// <param name="lockState">confOrDriveLocked</param>
        /// <returns></returns>
        protected bool IsConfOrDriveLocked(bool confOrDrive, out bool lockState)
        {
            // The drive or the configuration can be locked by any password or just for one: just one is enough to forbid
            string[] _COD_path = new string[] { "MDL#DeviceParameters|CFG#RAM|PRM#COD", "MDL#DeviceParameters|CFG#RAM|PRM#COD2" };

            // lockState defaults to false so the out value is set on every early return. A false
            // return means the state could not be read, not that the device is unlocked.
            lockState = false;

            // Drive lock: COD and COD2 hold two codes, and a set code on either one is enough to
            // require KEY.
            if (confOrDrive == false)
            {
                // drive lock

                bool[] driveLocked = new bool[_COD_path.Length];
                UInt16[] _DriveCode = new UInt16[_COD_path.Length];

                int pathIndex = 0;
                foreach (string path in _COD_path)
                {
                    IParameter _ParameterCode = m_DeviceBrick.ParametersManager.GetElement(path) as IParameter;

                    string CODvalue = ((IAttribute)_ParameterCode.GetAttribute(ATTRIBUTE_VALUE)).AsString();

                    // OFF and ON both count as no code and become 0. Any other text must parse as
                    // an unsigned 16-bit number, or the method returns false; for example, COD
                    // text 1234 gives code 1234 and sets driveLocked.
                    bool protectionEnabled = CODvalue.Equals(_NoProtectionCode) == false && CODvalue.Equals("ON") == false;

                    if (!protectionEnabled)
                    {
                        // Protection is disabled
                        _DriveCode[pathIndex] = _NoProtectionCodeValue;
                    }
                    else if (UInt16.TryParse(CODvalue, out _DriveCode[pathIndex]) == false)
                    {
                        // Cannot parse code
                        return false;
                    }

                    // It is considered lock if the code is not 0
                    driveLocked[pathIndex] = _DriveCode[pathIndex] != _NoProtectionCodeValue;

                    ++pathIndex;
                }

                UInt16 _DriveKeyCode = 0;

                // KEY is read only when a code is set; otherwise it stays 0 and the drive is
                // reported as unlocked.
                if (driveLocked[0] == true || driveLocked[1] == true)
                {
                    IParameter _ParameterKey = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#KEY") as IParameter;
                    if (UInt16.TryParse(((IAttribute)_ParameterKey.GetAttribute(ATTRIBUTE_VALUE)).AsString(), out _DriveKeyCode) == false)
                    {
                        return false;
                    }
                }

                // The lock holds only when a non-zero KEY differs from both COD and COD2. Example:
                // COD 1234 and KEY 1234 means unlocked, and KEY 1111 means locked. A KEY of 0
                // always means unlocked.
                if (_DriveKeyCode != 0)
                {
                    if (_DriveKeyCode == _DriveCode[0] || _DriveKeyCode == _DriveCode[1])
                    {
                        lockState = false;
                    }
                    else
                    {
                        lockState = true;
                    }
                }
                else
                {
                    lockState = false;
                }
            }
            else
            {
                // Configuration lock

                IParameter _ParameterCST = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CST") as IParameter;
                // Configuration lock: CST is uploaded from the drive, not read from the local
                // model. CST 0 means locked and any other number means unlocked, while text that
                // does not parse returns false.
                string cstValue = m_Servicetools.UploadParameterValueAsString(_ParameterCST);
                UInt16 cstFull = 0;

                if (UInt16.TryParse(cstValue, out cstFull) == false)
                {
                    return false;
                }

                if (cstFull == 0)
                {
                    lockState = true;
                }
                else
                {
                    lockState = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Read value of FCSI , is value present choice that value
        /// </summary>
        /// <param name="_FCSIValue">Value of FCSI parameter </param>
        /// <returns>Truue if success else false</returns>
        protected bool DoFactorySettingsType(out UInt16 _FCSIValue)
        {
            // Reads FCSI, then, unless the chosen type is fstNone, writes the numeric value of
            // that type to it on the drive. The out value is the chosen type's value, or the value
            // read when fstNone is chosen.
            IParameter _ParameterFCSI = null;
            _FCSIValue = 0;

            _ParameterFCSI = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FCSI") as IParameter;

            // The hex text is parsed with UInt16.TryParse in its default style. A failed parse
            // returns false before anything is written.
            string FCSIValue = ((IAttribute)_ParameterFCSI.GetAttribute(ATTRIBUTE_VALUE)).AsHexString();
            if (UInt16.TryParse(FCSIValue, out _FCSIValue) == false)
            {
                return false;
            }

            // With fstNone the drive's FCSI stays as it is.
            if (m_FactorySettingsOption.FstFactorySettingsType != ATV71FactorySettingsOptions.eFactorySettingsType.fstNone)
            {
                _FCSIValue = (UInt16)m_FactorySettingsOption.FstFactorySettingsType;
                if (m_Servicetools.WriteFunction(_ParameterFCSI, _FCSIValue) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Read value of FCSI , is value present choice that value
        /// </summary>
        /// <param name="_FCSIValue">Value of FCSI parameter </param>
        /// <returns>Truue if success else false</returns>
        protected bool DoOfflineFactorySettingsType(UInt16 _FCSIValue)
        {
            // Only the factory action changes anything; for a save action it returns true without
            // touching the model.
            bool resultOk = true;
            // The argument is passed by value and overwritten here, so the caller's variable keeps
            // its own value.
            _FCSIValue = 0;

            if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
            {
                // For factory Settings case
                IParameter _ParameterFCSI = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FCSI") as IParameter;
                string FCSIValue = ((IAttribute)_ParameterFCSI.GetAttribute(ATTRIBUTE_VALUE)).AsHexString();
                if (UInt16.TryParse(FCSIValue, out _FCSIValue))
                {
                    // Only the fstNone choice writes FCSI locally, storing the fstNone value as
                    // Int16, and other types leave the local FCSI unchanged. A failed parse of the
                    // current value or a rejected change returns false.
                    if (m_FactorySettingsOption.FstFactorySettingsType == ATV71FactorySettingsOptions.eFactorySettingsType.fstNone)
                    {
                        // Automatic Pick : Nominal Motor Wanted
                        _FCSIValue = (UInt16)ATV71FactorySettingsOptions.eFactorySettingsType.fstNone;
                        if (((IAttribute)_ParameterFCSI.GetAttribute(ATTRIBUTE_VALUE)).ChangeFrom(this, (Int16)_FCSIValue) == false)
                        {
                            resultOk = false;
                        }
                    }
                }
                else
                {
                    resultOk = false;
                }
            }

            return resultOk;
        }

        /// <summary>
        /// Write value of FRY from the concerned parameters choice
        /// </summary>
        /// <returns>Truue if success else false</returns>
        protected bool DoFactoryImpact()
        {
            // FRY receives the numeric value of CpConcernedParameters unchanged through a Modbus
            // write. The step is true only when that write succeeds.
            bool resultOK = false;

            // Set FRY
            IParameter _ParameterFRY = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FRY") as IParameter;

            //Build value for FRY
            UInt16 _ValueFRY = (UInt16)m_FactorySettingsOption.CpConcernedParameters;

            // Write FRY
            if (m_Servicetools.WriteFunction(_ParameterFRY, _ValueFRY))
            {
                resultOK = true;
            }

            return resultOK;
        }

        /// <summary>
        /// Set value of FRY from the concerned parameters choice 
        /// </summary>
        /// <returns>Truue if success else false</returns>
        protected bool DoOfflineFactoryImpact()
        {
            bool resultOk = false;

            // Offline, FRY is set on the local model as Int16. The save action leaves it alone and
            // returns true.
            if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
            {
                // Set FRY attribute value
                IAttribute FryValueAttribute = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FRY|ATB#Value") as IAttribute;

                //Build value for FRY
                UInt16 _ValueFRY = (UInt16)m_FactorySettingsOption.CpConcernedParameters;

                if (FryValueAttribute.ChangeFrom(this, (Int16)_ValueFRY))
                {
                    resultOk = true;
                }
            }
            else
            {
                resultOk = true;
            }

            return resultOk;
        }

        /// <summary>
        /// Start factory settings
        /// Read FCS , if it is 0, start factory setting by writing FCS
        /// </summary>
        /// <returns>Truue if success else false</returns>
        protected bool DoLaunchFactory()
        {
            // Stays true when FCS is already non-zero, so only a failed write to FCS makes this
            // step fail. Convert.ToUInt16 throws if the value read cannot be converted.
            bool resultOK = true;

            ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool connection =
                new ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool(m_Servicetools,
                ATV71Dtm.Drive.DeviceServices.Common.Tools.LockStates.__LOCK_ON);

            // Get FCS
            IParameter _ParameterFCS = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FCS") as IParameter;
            UInt16 _FCSValue = Convert.ToUInt16(m_Servicetools.ReadFunction(_ParameterFCS));


            // if FCS not null, an factory settings is already running, no need to start a factory settings, check subsequent parameters
            if (_FCSValue == 0)
            {
                // The value written depends on the factory type: 64 for macro-configuration, 2 for
                // configuration 1 and 3 for configuration 2. Any other type leaves 0, so FCS is
                // written with 0.
                switch (m_FactorySettingsOption.FstFactorySettingsType)
                {
                    case ATV71FactorySettingsOptions.eFactorySettingsType.fstMacroConf:
                        _FCSValue = 64;
                        break;

                    case ATV71FactorySettingsOptions.eFactorySettingsType.fstConfiguration1:
                        _FCSValue = 2;
                        break;

                    case ATV71FactorySettingsOptions.eFactorySettingsType.fstConfiguration2:
                        _FCSValue = 3;
                        break;
                }

                // Start factory setings
                resultOK = m_Servicetools.WriteFunction(_ParameterFCS, _FCSValue);
            }

            return resultOK;
        }

        /// <summary>
        /// Start off line factory settings
        /// Return true if success else false
        /// </summary>
        /// <returns>true is a success , else false</returns>
        protected bool DoOfflineLaunchFactory()
        {
            // Offline, 64 is always written to the local FCS for the factory action, whatever type
            // was chosen, and ResetFcsValue sets it back to 0 at the end of
            // ExecuteFactorySettings. The save action returns true without a change.
            bool resultOk = true;

            if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
            {
                // For Factory Settings Case
                // Get FCS Attribute
                IAttribute FcsAttribute = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FCS|ATB#Value") as IAttribute;

                UInt16 FcsValueToWrite = 64;

                resultOk = FcsAttribute.ChangeFrom(this, FcsValueToWrite);
            }

            return resultOk;
        }

        /// <summary>
        /// Reset FCS after Factory Settings procedure
        /// </summary>
        /// <returns>true is a success , else false</returns>
        private bool ResetFcsValue()
        {
            // Only the factory action is affected: FCS goes back to 0, and SMAL and SMIL go back
            // to their factory values. The && chain skips the later writes once one fails, and the
            // casts unbox the factory values, which throws InvalidCastException unless each boxed
            // object is a UInt16.
            bool resultOk = true;

            if (m_FactorySettingsOption.Action == ATV71FactorySettingsOptions.eChosenAction.caFactorySettingsChoice)
            {
                // Get FCS Attribute
                IAttribute FcsAttribute = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#FCS|ATB#Value") as IAttribute;

                //Get the SMAL and SMIL values and factory values
                IAttribute attributeSmallCurLev = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SMAL|ATB#Value") as IAttribute;
                IAttribute attributeSmallLowLev = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SMIL|ATB#Value") as IAttribute;
                IAttribute attributeSmallCurLevFV = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SMAL|ATB#FactoryValue") as IAttribute;
                IAttribute attributeSmallLowLevFV = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SMIL|ATB#FactoryValue") as IAttribute;
                UInt16 attributeSmallCurLevFVValue = (UInt16)attributeSmallCurLevFV.AsObject();
                UInt16 attributeSmallLowLevFVValue = (UInt16)attributeSmallLowLevFV.AsObject();

                UInt16 FcsValueToWrite = 0x00;

                resultOk = FcsAttribute.ChangeFrom(this, FcsValueToWrite);
                resultOk = resultOk && attributeSmallCurLev.ChangeFrom(this, attributeSmallCurLevFVValue);
                resultOk = resultOk && attributeSmallLowLev.ChangeFrom(this, attributeSmallLowLevFVValue);
            }

            return resultOk;
        }

        /// <summary>
        /// Do factorysetting checking
        /// </summary>
        /// <returns></returns>
        protected bool DoFactorySettingsChecking()
        {
            // Polls ETI until bit 0x01 reads 0, which counts as completion, and returns true as
            // soon as that happens. A missing ETI parameter or a read that is not a UInt16 gives
            // false at once.
            bool FactoryOK = false;

            //---------------------------------------------------------------------------
            IParameter _ParameterETI = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#ETI") as IParameter;
            if (_ParameterETI != null)
            {
                int waitTimeLeft = _WaitTimeForFactorySettingsCompletion;

                int startTime = Environment.TickCount;
                // Wait for end of factory settings
                do
                {
                    object valueOut = m_Servicetools.ReadFunction(_ParameterETI);

                    // No UInt16 value read
                    if (!(valueOut is UInt16))
                    {
                        break;
                    }

                    UInt16 valueOutU16 = (UInt16)valueOut;
                    if ((valueOutU16 & 0x01) == 0)
                    {
                        FactoryOK = true;
                    }

                    // Time left is recomputed from the start tick, so both the 100 ms sleeps and
                    // the read times count. For example, a read ending 7040 ms after the start
                    // gives -40 and stops the loop with false, so the last read can fall slightly
                    // past the 7000 ms limit.
                    waitTimeLeft = _WaitTimeForFactorySettingsCompletion - (Environment.TickCount - startTime);
                    if (FactoryOK == false)
                    {
                        Thread.Sleep(_WaitTimeBetweenFactorySettingsCompletionChecks);
                    }
                }
                while (waitTimeLeft >= 0 && FactoryOK == false);
            }
            //---------------------------------------------------------------------------

            return FactoryOK;
        }
        #endregion

        #region "Backup"

        /// <summary>
        /// Write the backup choice in SCS
        /// </summary>
        protected bool DoBackupChoosing()
        {
            // SCS receives the numeric value of BcBackupChoice as is, and the result is only the
            // result of the Modbus write.
            IParameter _ParameterSCS = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SCS") as IParameter;
            UInt16 _ValueSCS = (UInt16)m_FactorySettingsOption.BcBackupChoice;
            bool resultOk = m_Servicetools.WriteFunction(_ParameterSCS, _ValueSCS);
            return resultOk;
        }

        /// <summary>
        /// Wait for the end of the EEPROM saving
        /// </summary>
        /// <returns></returns>
        protected bool DoBackupChecking()
        {
            // Same polling scheme as DoFactorySettingsChecking, on EEPS bit 0x02, with a 500 ms
            // limit and 30 ms sleeps. A missing EEPS parameter or a read that is not a UInt16
            // gives false.
            bool BackupOK = false;
            IParameter _ParameterEEPS = m_DeviceBrick.ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#EEPS") as IParameter;

            //---------------------------------------------------------------------------

            if (_ParameterEEPS != null)
            {
                int waitTimeLeft = _WaitTimeForBackupCompletion;

                int startTime = Environment.TickCount;

                // Wait for end of Saving
                do
                {
                    object valueOut = m_Servicetools.ReadFunction(_ParameterEEPS);

                    // No UInt16 value read
                    if (!(valueOut is UInt16))
                    {
                        break;
                    }

                    UInt16 valueOutU16 = (UInt16)valueOut;
                    if ((valueOutU16 & 0x02) == 0)
                    {
                        BackupOK = true;
                    }
                    waitTimeLeft = _WaitTimeForBackupCompletion - (Environment.TickCount - startTime);
                    if (BackupOK == false)
                    {
                        Thread.Sleep(_WaitTimeBetweenBackupCompletionChecks);
                    }
                }
                while (waitTimeLeft >= 0 && BackupOK == false);
            }
            //---------------------------------------------------------------------------
            return BackupOK;
        }
        #endregion "Backup"

        #region "Message"

        /// <summary>
        /// Only stores; nothing is shown until MessageProcess runs, and a later call replaces both
        /// the title and the text.
        /// </summary>
        protected void SetMessage(string title, string text)
        {
            m_Title = title;
            m_Text = text;
        }

        protected void MessageProcess(bool success)
        {
            // The function result message is displayed in modal form
            if (!string.IsNullOrEmpty(m_Text))
            {
                // Shown modally with the text only; the title from SetMessage is not passed.
                ResultFromFactorySettingsScreen.ShowModal(new object[] { m_Text }, kernel);
            }
        }
        #endregion
    }
}

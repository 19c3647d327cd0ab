using System;

namespace ATV71FactorySettings
{
    /// <summary>
    /// The choices of the options panel. The values of the enumerations are the codes written to
    /// the drive parameters FCSI, FRY and SCS.
    /// </summary>
    public class ATV71FactorySettingsOptions
    {
        public enum eChosenAction
        {
            caFactorySettingsChoice,
            caSaveConfigurationChoice
        }

        /// <summary>
        /// Source of the factory settings, written to FCSI.
        /// </summary>
        public enum eFactorySettingsType : ushort
        {
            fstNone = 0,
            fstMacroConf = 64,
            fstConfiguration1 = 2,
            fstConfiguration2 = 3
        }

        /// <summary>
        /// Parameter groups that the factory settings restore, written to FRY.
        /// </summary>
        [Flags]
        public enum eConcernedParameters : ushort
        {
            cpAllParameters = 0x0001,
            cpDriveMenu = 0x0002,
            cpSettings = 0x0004,
            cpMotorControl = 0x0008,
            cpInputsOutputs = 0x0010,
            cpCommand = 0x0020,
            cpApplicationFunctions = 0x0040,
            cpFaultManagement = 0x0080,
            cpCommunication = 0x0100
        }

        /// <summary>
        /// Configuration that the active configuration is saved into, written to SCS.
        /// </summary>
        public enum eBackupChoice : ushort
        {
            bcNone = 0,
            bcConfiguration0 = 1,
            bcConfiguration1 = 2,
            bcConfiguration2 = 3
        }

        public eChosenAction Action { get; set; } = eChosenAction.caFactorySettingsChoice;

        public eFactorySettingsType FstFactorySettingsType { get; set; } = eFactorySettingsType.fstMacroConf;

        public eConcernedParameters CpConcernedParameters { get; set; } = eConcernedParameters.cpAllParameters;

        public eBackupChoice BcBackupChoice { get; set; } = eBackupChoice.bcConfiguration0;

        public bool IsInMultiConf { get; set; }

        public bool IsInMultimotor { get; set; }

        /// <summary>
        /// Project configuration id of the active configuration, "No" when there is none.
        /// </summary>
        public string ActiveConf { get; set; }
    }
}

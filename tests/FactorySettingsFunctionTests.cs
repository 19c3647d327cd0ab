/*
 * Runs the factory-settings function from start to finish through User, which answers its panel,
 * safety screen and result window, and then checks the project's parameter store and the drive's
 * values. Each test loads a fresh project with ATV71DeviceBrick._LoadProject. It passes true in
 * most of the tests named Online and false in those named Offline; one Online test passes false
 * and marks the project synchronized instead. The helpers read values by store path, so an
 * assertion fails with a null reference if a path names no attribute. Values asserted as
 * unchanged, such as configuration 1's LTS of 30, are the loaded project's own.
 */
using System.Windows.Forms;
using ATV71Dtm.Drive;
using ATV71FactorySettings.Properties;
using ParametersManager.Valorizations.Groups;
using Xunit;
using static ATV71FactorySettings.Tests.User;

namespace ATV71FactorySettings.Tests
{
    public class FactorySettingsFunctionTests
    {
        /// <summary>
        /// Path of the device name in the extra-data store; it is expected to be emptied when all
        /// parameters are reset and kept otherwise.
        /// </summary>
        private const string DeviceNamePath = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";

        private static string Value(ATV71DeviceBrick device, string configuration, string code, string attribute = "Value")
        {
            // Reads any attribute of a parameter, Value by default, as invariant-culture text, so
            // numbers compare as strings such as "30" and booleans as "True" or "False".
            return device.ParametersManager.GetAttribute("MDL#DeviceParameters|CFG#" + configuration + "|PRM#" + code + "|ATB#" + attribute).AsString();
        }

        private static void SetValue(ATV71DeviceBrick device, string path, object value)
        {
            // ChangeFrom converts the given value to the type the attribute already holds, so an
            // int or a string can be passed for any attribute.
            device.ParametersManager.GetAttribute(path).ChangeFrom(null, value);
        }

        private static int MyMenuSize(ATV71DeviceBrick device, int confNum)
        {
            // The cast reaches Members, which IGroup does not expose; the group id embeds the
            // configuration number, so confNum 2 reads "ParametersListDataSources.TVMenu.2MyMenu".
            return ((GroupElement)device.ParametersManager.GetModel("DeviceParameters").GetGroup("ParametersListDataSources.TVMenu." + confNum + "MyMenu")).Members.Count;
        }

        [Fact]
        public void OfflineFactorySettingsFromMacroConfigurationResetTheProject()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            User user = new User(Choose("caFactorySettingsChoice", "fstMacroConf"));

            Assert.True(user.Run(device));

            Assert.Equal(new[] { Resources.TEXT_FCS_SUCCESS }, user.ResultTexts);
            Assert.Equal(new[] { "1", "0", "10", "0", "0" }, new[] { Value(device, "RAM", "LAC"), Value(device, "RAM", "LTS"), Value(device, "RAM", "SMAL"), Value(device, "RAM", "SMIL"), Value(device, "RAM", "FCS") });
            // Each of the three stored configurations is reset, not only the RAM copy.
            Assert.Equal(new[] { "0", "0", "0" }, new[] { Value(device, "Conf0", "LTS"), Value(device, "Conf1", "LTS"), Value(device, "Conf2", "LTS") });
            // Resetting all parameters also clears the personalization: the device name, LAC's
            // protection and configuration 2's My menu; compare
            // PersonalizationIsKeptUnlessAllParametersAreConcerned.
            Assert.Equal(string.Empty, device.ExtraDataParametersManager.GetAttribute(DeviceNamePath).AsString());
            Assert.Equal("False", Value(device, "RAM", "LAC", "Protection"));
            Assert.Equal(0, MyMenuSize(device, 2));
            Assert.Equal("0", device.ParametersManager.GetAttribute("MDL#DeviceParameters|CFG#UmasDisplay.Conf2|ATB#CustomParam.ADL0").AsString());
        }

        [Fact]
        public void OfflineSaveCopiesTheActiveConfigurationIntoTheChosenOne()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            User user = new User(Choose("caSaveConfigurationChoice", "bcConfiguration2"));

            Assert.True(user.Run(device));

            Assert.Equal(new[] { Resources.TEXT_SAVE_SUCCESS }, user.ResultTexts);
            // Configuration 2 takes the active configuration's LTS and SMAL while configuration 1
            // keeps its 30, so only the chosen target is written.
            Assert.Equal(new[] { "20", "25", "30" }, new[] { Value(device, "Conf2", "LTS"), Value(device, "Conf2", "SMAL"), Value(device, "Conf1", "LTS") });
        }

        [Fact]
        public void OnlineFactorySettingsWriteTheDriveThenResetAndRefreshTheProject()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            User user = new User(Choose("caFactorySettingsChoice", "fstConfiguration1"));

            Assert.True(user.Run(device));

            Assert.Equal(new[] { Resources.TEXT_FCS_SUCCESS }, user.ResultTexts);
            // Online, the function writes FCSI, FRY and FCS to the drive; afterwards the project
            // holds FCSI 2 but FCS 0 in RAM, and configuration 1 is reset.
            Assert.Equal(new ushort[] { 2, 1, 2 }, new[] { device.Drive["FCSI"], device.Drive["FRY"], device.Drive["FCS"] });
            Assert.Equal("2", Value(device, "RAM", "FCSI"));
            Assert.Equal("0", Value(device, "RAM", "FCS"));
            Assert.Equal("0", Value(device, "Conf1", "LTS"));
            // Configuration 0's My menu holds 2 members as loaded, as the personalization test
            // shows, so 0 here proves it was emptied.
            Assert.Equal(0, MyMenuSize(device, 0));
        }

        [Fact]
        public void OnlineSaveWritesScsAndCopiesTheConfiguration()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            User user = new User(Choose("caSaveConfigurationChoice", "bcConfiguration1"));

            Assert.True(user.Run(device));

            Assert.Equal(new[] { Resources.TEXT_SAVE_SUCCESS }, user.ResultTexts);
            Assert.Equal(2, device.Drive["SCS"]);
            Assert.Equal("20", Value(device, "Conf1", "LTS"));
        }

        [Fact]
        public void CancelOnTheOptionsPanelChangesNothing()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            // With no panel answers, User presses Cancel on the panel, so Run still returns true
            // while nothing reaches the drive or the project.
            User user = new User(new System.Action<Form>[0]);

            Assert.True(user.Run(device));

            Assert.Empty(user.ResultTexts);
            // 64, 0 and 0 are the drive's values as loaded; they must be untouched.
            Assert.Equal(new ushort[] { 64, 0, 0 }, new[] { device.Drive["FCSI"], device.Drive["FCS"], device.Drive["SCS"] });
            Assert.Equal("30", Value(device, "Conf1", "LTS"));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void ConfigurationsOneAndTwoAreOfferedOnlyInMultiConfiguration(int cnf2, bool offered)
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            // CNF1 is forced to 0 so that CNF2 alone decides; in UpdateMultiConfState
            // multi-configuration is on when either is above 0, so cnf2 1 expects both controls
            // enabled and 0 expects both disabled.
            SetValue(device, "MDL#DeviceParameters|CFG#RAM|PRM#CNF1|ATB#Value", 0);
            SetValue(device, "MDL#DeviceParameters|CFG#RAM|PRM#CNF2|ATB#Value", cnf2);
            bool[] enabled = null;
            User user = new User(panel =>
            {
                // The factory-settings source is read first, then the panel is switched to the
                // save choice before configuration 1 is read as a save target, and Cancel ends the
                // run.
                bool sourceOffered = Find<RadioButton>(panel, "fstConfiguration2").Enabled;
                Find<RadioButton>(panel, "caSaveConfigurationChoice").Checked = true;
                enabled = new[] { sourceOffered, Find<RadioButton>(panel, "bcConfiguration1").Enabled };
                Find<Button>(panel, "cancelButton").PerformClick();
            });

            // Run's result is not asserted; only the enabled states matter.
            user.Run(device);

            Assert.Equal(new[] { offered, offered }, enabled);
        }

        [Fact]
        public void FactorySettingsFromConfigurationTwoCopyItIntoConfigurationZero()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            User user = new User(Choose("caFactorySettingsChoice", "fstConfiguration2"));

            Assert.True(user.Run(device));

            Assert.Equal(new[] { Resources.TEXT_FCS_SUCCESS }, user.ResultTexts);
            // Configuration 0 takes configuration 2's values, 40 and 27, while RAM's LAC stays at
            // its loaded 2 instead of the 1 of a macro-configuration reset.
            Assert.Equal(new[] { "40", "27", "2" }, new[] { Value(device, "Conf0", "LTS"), Value(device, "Conf0", "SMAL"), Value(device, "RAM", "LAC") });
        }

        [Theory]
        [InlineData("COD", "1111", "ERROR_CONFIG_LOCK")]
        [InlineData("COD", "1234", "TEXT_FCS_SUCCESS")]
        [InlineData("COD2", "1234", "TEXT_FCS_SUCCESS")]
        [InlineData("COD", "OFF", "ERROR_UNKNOWN")]
        public void OfflineADriveCodeLocksTheProjectUnlessKeyMatchesIt(string code, string key, string result)
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            // The code parameter under test is set to 1234 and KEY to the key: 1111 differs and
            // locks, 1234 matches for COD and COD2 alike, and OFF ends in ERROR_UNKNOWN.
            SetValue(device, "MDL#DeviceParameters|CFG#RAM|PRM#" + code + "|ATB#Value", "1234");
            SetValue(device, "MDL#DeviceParameters|CFG#RAM|PRM#KEY|ATB#Value", key);
            User user = new User(Choose("caFactorySettingsChoice", "fstMacroConf"));
            // unlocked is true only for the success rows; for example COD with 1111 expects Run to
            // return false and LAC to stay at 2 instead of being reset to 1.
            bool unlocked = result == nameof(Resources.TEXT_FCS_SUCCESS);

            Assert.Equal(unlocked, user.Run(device));

            // The expected text is looked up by resource name, so each row's third value must be a
            // Resources key.
            Assert.Equal(new[] { Resources.ResourceManager.GetString(result) }, user.ResultTexts);
            Assert.Equal(unlocked ? "1" : "2", Value(device, "RAM", "LAC"));
        }

        [Theory]
        [InlineData("MotorRunning", 1, "ERROR_DEVICE_IS_RUNNING")]
        [InlineData("CurrentInjection", 1, "ERROR_DEVICE_IS_RUNNING")]
        [InlineData(null, 0, "ERROR_DEVICE_LOCK")]
        public void OnlineARunningMotorOrALockedConfigurationRefuseTheFactorySettings(string runningState, ushort cst, string error)
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            // A null runningState leaves every device state as loaded and sets CST to 0, which
            // expects the lock error instead of the running one.
            if (runningState != null)
            {
                device.ExtraDataParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#DeviceStates|PRM#" + runningState + "|ATB#value").ChangeFrom(null, true);
            }
            device.Drive["CST"] = cst;
            User user = new User(Choose("caFactorySettingsChoice", "fstMacroConf"));

            Assert.False(user.Run(device));

            Assert.Equal(new[] { Resources.ResourceManager.GetString(error) }, user.ResultTexts);
            // The refused function must not have written FCS to the drive.
            Assert.Equal(0, device.Drive["FCS"]);
        }

        [Fact]
        public void OnlineAnEtiThatNeverClearsEndsInTheFactorySettingsError()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            // With ETI at 1 the online reset fails, and configuration 1 keeps its 30, so the
            // project is not reset either.
            device.Drive["ETI"] = 1;
            User user = new User(Choose("caFactorySettingsChoice", "fstMacroConf"));

            Assert.False(user.Run(device));

            Assert.Equal(new[] { Resources.ERROR_FACTORY_SETTINGS }, user.ResultTexts);
            Assert.Equal("30", Value(device, "Conf1", "LTS"));
        }

        [Fact]
        public void OnlineAnEepsThatCannotBeReadEndsInTheSavingError()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            // Removing EEPS leaves the drive without that value, so the save ends in the saving
            // error with configuration 1 unchanged.
            device.Drive.Remove("EEPS");
            User user = new User(Choose("caSaveConfigurationChoice", "bcConfiguration1"));

            Assert.False(user.Run(device));

            Assert.Equal(new[] { Resources.ERROR_EEPROM_SAVING }, user.ResultTexts);
            Assert.Equal("30", Value(device, "Conf1", "LTS"));
        }

        [Fact]
        public void OnlineADriveThatDoesNotAnswerEndsInAnError()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            // The project is loaded with false but marked synchronized through ApplicativeStates;
            // the function is expected to fail with ERROR_UNKNOWN and leave LAC at 2.
            device.ExtraDataParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value").ChangeFrom(null, "YES");
            User user = new User(Choose("caFactorySettingsChoice", "fstMacroConf"));

            Assert.False(user.Run(device));

            Assert.Equal(new[] { Resources.ERROR_UNKNOWN }, user.ResultTexts);
            Assert.Equal("2", Value(device, "RAM", "LAC"));
        }

        [Fact]
        public void PersonalizationIsKeptUnlessAllParametersAreConcerned()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(false);
            // Only the drive menu is concerned, so the reset still sets LAC to 1 while FRY, the
            // device name, LAC's protection and configuration 0's My menu keep their loaded
            // values.
            User user = new User(Choose(new[] { "caFactorySettingsChoice", "fstMacroConf" }, ATV71FactorySettingsOptions.eConcernedParameters.cpDriveMenu));

            Assert.True(user.Run(device));

            Assert.Equal("1", Value(device, "RAM", "LAC"));
            Assert.Equal("2", Value(device, "RAM", "FRY"));
            Assert.Equal("Conveyor 3", device.ExtraDataParametersManager.GetAttribute(DeviceNamePath).AsString());
            Assert.Equal("True", Value(device, "RAM", "LAC", "Protection"));
            Assert.Equal(2, MyMenuSize(device, 0));
        }

        [Fact]
        public void ARefusedSafetyScreenBringsThePanelBackWithTheChoiceMade()
        {
            ATV71DeviceBrick device = ATV71DeviceBrick._LoadProject(true);
            bool saveShown = false;
            // The first answer chooses a save into configuration 1, the single false safety answer
            // refuses the safety screen, and the second answer inspects the panel shown again and
            // cancels it.
            User user = new User(new System.Action<Form>[]
            {
                Choose("caSaveConfigurationChoice", "bcConfiguration1"),
                panel =>
                {
                    saveShown = Find<RadioButton>(panel, "caSaveConfigurationChoice").Checked;
                    Find<Button>(panel, "cancelButton").PerformClick();
                }
            }, false);

            Assert.True(user.Run(device));

            // Two panels show that a refused safety screen reopens the panel with the save choice
            // still checked, and nothing is saved.
            Assert.Equal(2, user.PanelsShown);
            Assert.True(saveShown);
            Assert.Empty(user.ResultTexts);
            Assert.Equal(0, device.Drive["SCS"]);
        }
    }
}

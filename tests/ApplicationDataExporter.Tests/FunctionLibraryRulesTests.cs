/*
 * Calls private methods of FunctionLibraryExport through reflection and compares their results
 * with expected names. The instance comes from GetUninitializedObject, so no constructor runs.
 * Port builds the object graph each rule reads: a SignalPort whose parent FunctionBlock carries a
 * type name and a DigitalOutputMode setting. Its TranslatedName is set through reflection. Call
 * turns an exception thrown by the method into its message, so failure rows are compared like any
 * other result.
 */
using System.Reflection;
using System.Runtime.Serialization;
using torneTec.ConfigurationDesk.ApplicationDataExporter;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.IOFunctionLibrary;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;
using Xunit;

namespace ApplicationDataExporter.Tests
{
    public class FunctionLibraryRulesTests
    {
        private static object Call(string method, params object[] arguments)
        {
            try
            {
                // The binding flags find the method whether it is static or instance. For a static
                // method the uninitialized target is ignored.
                return typeof(FunctionLibraryExport).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                    .Invoke(FormatterServices.GetUninitializedObject(typeof(FunctionLibraryExport)), arguments);
            }
            catch (TargetInvocationException exception)
            {
                // Invoke wraps whatever the method throws. The inner message is what the last
                // LogicalSignalNames row expects.
                return exception.InnerException.Message;
            }
        }

        /// <summary>A port of a block of the given type; mode is the block's DigitalOutputMode.</summary>
        private static SignalPort Port(string type, string name, string translated, SignalPortType portType = SignalPortType.Signal, string mode = null)
        {
            // The block needs a FunctionBlockType parent so that the type name the rows vary can
            // be assigned to it.
            var block = new FunctionBlock { Parent = new FunctionBlockType() };
            block.Parent.Id.typeName = type;
            ((ConsistentNode)block.ConfigData).Add(new ConsistentNode("ConfigParameters") { new ConsistentNode("PluginSection") { new ConsistentValue("DigitalOutputMode", mode) } });
            // DisplayName "Display" is what the first PortNames row gets back when TranslatedName
            // is null.
            var port = new SignalPort { Name = name, PortType = portType, DisplayName = "Display", Parent = block };
            // TranslatedName is a non-public property, so it is set by reflection. The logical
            // name rows pass null here.
            typeof(SignalPort).GetProperty("TranslatedName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(port, translated);
            return port;
        }

        /// <summary>
        /// Each row gives the block type, the port name and the expected result. For example,
        /// DigitalWordIn_Bit3_Sig gives "Bit 3", Common_GndDigIn on the same block gives "Bit 1",
        /// VoltageIn_Sig gives the block type, and an unknown port such as Load gives the failure
        /// message.
        /// </summary>
        [Theory]
        [InlineData("SmartHil_DigitalWordIn", "DigitalWordIn_Bit3_Sig", "Bit 3")]
        [InlineData("SmartHil_DigitalWordIn", "Common_GndDigIn", "Bit 1")]
        [InlineData("SmartHil_WordBitOut", "DigitalWordOut_Bit2_Sig", "Bit 2")]
        [InlineData("SmartHil_WordBitOut", "ExternalRef", "Bit 1")]
        [InlineData("SmartHil_EncoderOut", "TrackA_Sig", "TrackA")]
        [InlineData("TypeA_LambdaDCR", "HSDAC_Ref", "Lambda DCR Current Source")]
        [InlineData("TypeA_LambdaNCCR", "RSIM_Sig", "Lambda Resistor")]
        [InlineData("SmartHil_VoltageIn", "VoltageIn_Sig", "SmartHil_VoltageIn")]
        [InlineData("TypeA_FlexRay", "TXENB_CTR2", "FR CTR2 ChB")]
        [InlineData("SmartHil_DigitalWordIn", "Load", "Failed to generate logical signal name from signal port")]
        public void LogicalSignalNamesComeFromPortNames(string type, string port, string expected)
        {
            // With no translated name, only the block type and the port name can shape the result.
            Assert.Equal(expected, Call("CreateLogicalSignalNameFromPort", Port(type, port, null)));
        }

        /// <summary>
        /// PWM reference ports vary with the output mode: PushPull and switch give "High
        /// Reference", LowSideSwitch gives "Reference". Ground ports of input blocks give
        /// "Reference", and a null translated name gives the display name.
        /// </summary>
        [Theory]
        [InlineData("SmartHil_VoltageIn", null, SignalPortType.Signal, null, "Display")]
        [InlineData("SmartHil_PwmFrequencyOut", "Output", SignalPortType.Signal, null, "Signal")]
        [InlineData("SmartHil_PwmFrequencyOut", "External reference", SignalPortType.Reference, "PushPull", "High Reference")]
        [InlineData("SmartHil_PwmFrequencyOut", "Reference", SignalPortType.Reference, "switch", "High Reference")]
        [InlineData("SmartHil_PwmFrequencyOut", "Reference", SignalPortType.Reference, "LowSideSwitch", "Reference")]
        [InlineData("SmartHil_DigitalWordIn", "Bit 2 Load Reference", SignalPortType.Reference, null, "Load Reference")]
        [InlineData("SmartHil_DigitalWordIn", "Gnd", SignalPortType.Reference, null, "Reference")]
        [InlineData("SmartHil_CurrentIn", "Gnd", SignalPortType.Reference, null, "Reference")]
        [InlineData("SmartHil_PowerSwitch", "Switch Reference", SignalPortType.Reference, null, "Switch Reference")]
        [InlineData("SmartHil_PulseIn", "Ground", SignalPortType.Reference, null, "Reference")]
        [InlineData("TypeA_FlexRay", "FR CTR2 Channel B", SignalPortType.Signal, null, "Channel B")]
        public void PortNamesComeFromTranslatedNames(string type, string translated, SignalPortType portType, string mode, string expected)
        {
            // The port name is fixed, so only the translated name, port type and mode vary the
            // result.
            Assert.Equal(expected, Call("CreatePortNameFromPort", Port(type, "Port", translated, portType, mode)));
        }

        /// <summary>
        /// Each communication init mode maps to a sentence, e.g. EnableComCyclicRX to "Enable
        /// reception only".
        /// </summary>
        [Theory]
        [InlineData("EnableComCyclic", "Enable communication")]
        [InlineData("DisableComEventTX", "Disable communication")]
        [InlineData("EnableComCyclicRX", "Enable reception only")]
        [InlineData("EnableComEventTX", "Enable transmission only")]
        public void InitModesAreTranslated(string mode, string expected)
        {
            Assert.Equal(expected, Call("TranslateInitModeString", mode));
        }
    }
}

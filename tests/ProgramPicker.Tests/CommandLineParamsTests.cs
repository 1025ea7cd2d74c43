using System.IO;
using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class CommandLineParamsTests : ProgramPickerTestBase
    {
        [Fact]
        public void AnUnreadableFileLoadsAsANewValue()
        {
            var sent = OptionFile<CommandLineParams>.Load(CommandLineParams.UniqueName);
            sent.Value.Filename = "pinned.txt";
            sent.Save();
            File.WriteAllText(Path.Combine(AppData, "ProgramPicker", CommandLineParams.UniqueName + ".xml"), "<CommandLinePar");

            var received = OptionFile<CommandLineParams>.Load(CommandLineParams.UniqueName);

            Assert.Null(received.Value.Filename);
        }
    }
}

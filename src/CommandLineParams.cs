/*
 * Holds one settable file name, given to the constructor or set later, along with a fixed
 * identifying name.
 */
namespace ProgramPicker
{
    public class CommandLineParams
    {
        public const string UniqueName = "CommandLineParams";

        public string Filename { get; set; }

        public CommandLineParams() { }

        public CommandLineParams(string filename)
        {
            Filename = filename;
        }
    }
}

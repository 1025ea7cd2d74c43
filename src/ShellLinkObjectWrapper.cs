/*
 * Holds a shortcut's description, arguments and path as plain settable strings.
 */
namespace ProgramPicker
{
    public class ShellLinkObjectWrapper
    {
        public string Description { get; set; }

        public string Arguments { get; set; }

        public string Path { get; set; }
    }
}

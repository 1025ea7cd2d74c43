/*
 * Holds a name and a path as two plain settable strings, with no logic.
 */
namespace ProgramPicker
{
    public class FolderItemWrapper
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}

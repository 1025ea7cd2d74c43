using System;
using System.IO;
using System.Xml.Serialization;

namespace Efk.Common.Wpf
{
    /// <summary>
    /// A value of type T kept as XML in %APPDATA%\ProgramPicker\&lt;name&gt;.xml.
    /// </summary>
    public class OptionFile<T> where T : new()
    {
        private const string FolderName = "ProgramPicker";

        private readonly string path;

        public T Value { get; private set; }

        private OptionFile(string path, T value)
        {
            this.path = path;
            Value = value;
        }

        /// <summary>
        /// Reads the file every time it is called, so a value another process wrote is seen. A
        /// missing or unreadable file gives a new T.
        /// </summary>
        public static OptionFile<T> Load(string name)
        {
            string path = Path.Combine(GetFolder(), name + ".xml");
            T value = default(T);
            bool loaded = false;

            if (File.Exists(path))
            {
                try
                {
                    // Another process may be writing the file at the same moment, so writers are
                    // not locked out; a half-written file simply fails to parse.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        object read = new XmlSerializer(typeof(T)).Deserialize(stream);
                        if (read is T)
                        {
                            value = (T)read;
                            loaded = true;
                        }
                    }
                }
                catch (Exception)
                {
                    loaded = false;
                }
            }

            if (!loaded)
                value = new T();

            return new OptionFile<T>(path, value);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Serialised in memory first, so the file is written in one go.
            using (MemoryStream buffer = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(buffer, Value);
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    buffer.WriteTo(stream);
                }
            }
        }

        private static string GetFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgramPicker.Tests
{
    /// <summary>
    /// Points the option files (%APPDATA%, which is $XDG_CONFIG_HOME under Mono) at a fresh
    /// temporary folder before any test touches them. Where WPF is missing (Mono), an empty
    /// PresentationCore with only BitmapSource is handed in, so that classes with an image field,
    /// such as LauncherItem, can load.
    /// </summary>
    public abstract class ProgramPickerTestBase
    {
        protected static readonly string AppData = Path.Combine(Path.GetTempPath(), "ProgramPickerTests-" + Guid.NewGuid().ToString("N"));

        static ProgramPickerTestBase()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("APPDATA", AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                if (!e.Name.StartsWith("PresentationCore,")) return null;
                var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationCore"), AssemblyBuilderAccess.Run);
                var module = assembly.DefineDynamicModule("PresentationCore");
                module.DefineType("System.Windows.Media.Imaging.BitmapSource", TypeAttributes.Public).CreateType();
                return assembly;
            };
        }
    }
}

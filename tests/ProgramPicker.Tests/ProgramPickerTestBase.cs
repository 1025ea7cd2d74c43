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
            var presentationCore = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationCore"), AssemblyBuilderAccess.Run);
            presentationCore.DefineDynamicModule("PresentationCore")
                .DefineType("System.Windows.Media.Imaging.BitmapSource", TypeAttributes.Public).CreateType();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                e.Name.StartsWith("PresentationCore,") ? presentationCore : null;
        }
    }
}

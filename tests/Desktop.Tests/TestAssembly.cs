using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Desktop.Tests;

// WPF does not load here: the desktop's reference to PresentationFramework is handed
// stubs/PresentationFramework, copied to stubs/ beside the tests.
static class TestAssembly
{
    [ModuleInitializer]
    internal static void HandOverStandIns() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        name.Name == "PresentationFramework"
            ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "stubs", "PresentationFramework.dll"))
            : null;
}

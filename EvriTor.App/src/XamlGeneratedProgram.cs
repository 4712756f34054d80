using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace EvriTor.App;

/// <summary>
/// The WinUI entry point the XAML compiler would generate; Program.Main calls it after the
/// Velopack hooks (DISABLE_XAML_GENERATED_MAIN).
/// </summary>
internal static class XamlGeneratedProgram
{
    internal static void XamlGeneratedMain()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

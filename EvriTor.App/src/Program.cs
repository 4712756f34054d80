using Velopack;

namespace EvriTor.App;

public static class Program
{
    /// <summary>
    /// Normal startup: bootstrap Velopack first, so its install and update hooks can run and exit
    /// before any UI starts. After that, the generated WinUI entry point runs
    /// on the STA thread and owns its message loop.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // On install, update or uninstall hook runs, Velopack exits the process here, so no window
        // is ever created.
        VelopackApp.Build().Run();
        XamlGeneratedProgram.XamlGeneratedMain();
    }
}

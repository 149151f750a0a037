using Velopack;

namespace Protocolo.App;

/// <summary>
/// Punto de entrada: los hooks de Velopack (instalar, actualizar, desinstalar) corren
/// antes que la aplicación.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment.
    /// </summary>
    [System.STAThread]
    public static void Main(string[] args)
    {
        // Must run first, because install and update hooks may exit before the application starts.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}

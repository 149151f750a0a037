using System;
using System.Windows;
using System.Windows.Threading;
using Protocolo.App.Infraestructura;
using static Protocolo.App.Infraestructura.Servicios;
using Protocolo.App.Vistas;
using Protocolo.Core.Utilidades;

namespace Protocolo.App;

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Animaciones.Registrar();

        // Captura de errores: en ningún caso debe cerrarse sin avisar, y el error
        // queda escrito — el usuario no está obligado a describirlo.
        DispatcherUnhandledException += AlErrorNoControlado;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            // This handler cannot stop the process from terminating; it only records the error.
            if (a.ExceptionObject is Exception ex) Bitacora.Error("Error grave", ex);
        };

        // Registro de la instalación y carpetas de respaldo.
        RegistroInstalacion.Registrar();
        ServicioBackup.AsegurarCarpetas();

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Bitacora.Error("Tarea en segundo plano", a.Exception);
            // Marks the exception as observed once it has been logged.
            a.SetObserved();
        };

        // El tema se aplica antes de mostrar la ventana, para que nadie vea un destello.
        ServicioTema.Aplicar(ServicioTema.Cargar());

        // Datos de la versión anterior.
        try { RutasApp.MigrarDatosAntiguos(); }
        catch (Exception ex) { MessageBox.Show($"No se pudieron copiar los datos de la versión anterior:\n\n{ex.Message}", "Nuevo Protocolo", MessageBoxButton.OK, MessageBoxImage.Warning); }

        // Licencia: sin activar, no se abre el programa.
        if (!Licencias.Verificar())
        {
            // The licence dialog is the first window, so under the default shutdown mode closing
            // it would end the application before the main window opens.
            var modo = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var recibo = new LicenciaWindow(Licencias);
            if (recibo.ShowDialog() != true) { Shutdown(); return; }
            // WPF makes the first window it creates the main window. Clearing it lets the real
            // main window take that role.
            MainWindow = null;
            ShutdownMode = modo;
        }

        try { await Datos.InicializarAsync(); }
        catch (Exception ex)
        {
            Bitacora.Error("Abrir la base de datos", ex);
            MessageBox.Show($"No se pudo abrir la base de datos:\n\n{ex.Message}",
                "Nuevo Protocolo", MessageBoxButton.OK, MessageBoxImage.Error);
            // A non-zero exit code signals that startup failed.
            Shutdown(1); return;
        }

        var ventana = new MainWindow();
        MainWindow = ventana;
        ventana.Show();

        // No espera la red: la revisión de actualizaciones corre en segundo plano.
        _ = Actualizador.RevisarEnSegundoPlanoAsync();
    }

    /// <summary>Registra el error no controlado, lo muestra al usuario y
    /// mantiene abierta la aplicación.</summary>
    private void AlErrorNoControlado(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Bitacora.Error("Error no controlado", e.Exception);
        MessageBox.Show(e.Exception.Message, "Nuevo Protocolo — error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the dispatcher running instead of ending the application.
        e.Handled = true;
    }
}

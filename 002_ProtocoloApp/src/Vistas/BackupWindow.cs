using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Protocolo.App.Infraestructura;

namespace Protocolo.App.Vistas;

/// <summary>
/// Backup: crear uno ahora, configurar el automático (hora y carpeta), ver el historial y
/// restaurar desde un backup de la lista o desde otro archivo.
/// </summary>
public sealed class BackupWindow : Window
{
    private static readonly Brush Suave = new SolidColorBrush(Color.FromRgb(91, 100, 117));

    private readonly CheckBox _chkAutomatico = new() { Content = "Backup automático todos los días a las", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _txtHora = new() { Width = 60, Margin = new Thickness(6, 0, 6, 0), ToolTip = "Formato de 24 horas, por ejemplo 18:00" };
    private readonly TextBox _txtRuta = new() { IsReadOnly = true, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ListBox _lista = new();
    private readonly TextBlock _estado = new() { Foreground = Suave, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>True después de una restauración correcta: hay que reiniciar la aplicación.</summary>
    public bool Restaurado { get; private set; }

    public BackupWindow(Window duenio)
    {
        Title = "Backup";
        Owner = duenio;
        Width = 760;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));
        var accion = (Style)Application.Current.FindResource("BotonAccion");
        Button Boton(string texto, RoutedEventHandler clic, Style? estilo = null)
        {
            var b = new Button { Content = texto, Style = estilo ?? accion, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += clic;
            return b;
        }

        var raiz = new DockPanel { Margin = new Thickness(20) };
        var cabecera = new StackPanel();
        cabecera.Children.Add(new TextBlock { Text = "Backup", Style = (Style)Application.Current.FindResource("Titulo") });
        cabecera.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Suave, Margin = new Thickness(0, -6, 0, 10),
            Text = "Cada backup guarda la base de datos en un archivo .zip, el driver de la impresora y las órdenes para restaurar el sistema en otro equipo. El automático corre a la hora indicada si el equipo está encendido; si no, al iniciar el programa."
        });
        cabecera.Children.Add(Boton("💾 Crear backup ahora", async (_, _) => await CrearAsync(), (Style)Application.Current.FindResource("BotonPrincipal")));

        var hora = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 6) };
        hora.Children.Add(_chkAutomatico);
        hora.Children.Add(_txtHora);
        cabecera.Children.Add(hora);
        var carpeta = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var botonesCarpeta = new StackPanel { Orientation = Orientation.Horizontal };
        botonesCarpeta.Children.Add(Boton("Elegir carpeta…", (_, _) => ElegirCarpeta()));
        botonesCarpeta.Children.Add(Boton("Predeterminada", (_, _) => _txtRuta.Text = ""));
        botonesCarpeta.Children.Add(Boton("Guardar configuración", (_, _) => GuardarConfig()));
        DockPanel.SetDock(botonesCarpeta, Dock.Right);
        carpeta.Children.Add(botonesCarpeta);
        carpeta.Children.Add(_txtRuta);
        cabecera.Children.Add(carpeta);
        cabecera.Children.Add(new TextBlock { Text = "Historial", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var pie = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var acciones = new StackPanel { Orientation = Orientation.Horizontal };
        acciones.Children.Add(Boton("Restaurar el seleccionado", async (_, _) =>
        {
            if (_lista.SelectedItem is ListBoxItem { Tag: RegistroBackup r }) await RestaurarAsync(r.Archivo);
            else _estado.Text = "Elija un backup de la lista.";
        }));
        acciones.Children.Add(Boton("Restaurar desde otro archivo…", async (_, _) =>
        {
            var dlg = new OpenFileDialog { Title = "Restaurar backup", Filter = "Backup (*.zip)|*.zip", InitialDirectory = ServicioBackup.CarpetaBackups };
            if (dlg.ShowDialog(this) == true) await RestaurarAsync(dlg.FileName);
        }));
        acciones.Children.Add(new Button { Content = "Cerrar", Style = accion, IsCancel = true });
        DockPanel.SetDock(acciones, Dock.Right);
        pie.Children.Add(acciones);
        pie.Children.Add(_estado);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);
        raiz.Children.Add(_lista);
        Content = raiz;

        var cfg = ServicioBackup.LeerConfig();
        _chkAutomatico.IsChecked = cfg.Automatico;
        _txtHora.Text = cfg.Hora;
        _txtRuta.Text = cfg.Ruta;
        _estado.Text = "Carpeta en uso: " + ServicioBackup.Raiz;
        Llenar();
    }

    private void Llenar()
    {
        _lista.Items.Clear();
        foreach (var r in ServicioBackup.Historial())
            _lista.Items.Add(new ListBoxItem
            {
                Tag = r,
                Foreground = r.Exito ? Brushes.Black : Brushes.Firebrick,
                Content = $"{ServicioBackup.Fecha12(r.Fecha)} · {r.Tipo} · {(r.Exito ? "correcto" : "ERROR")} · {Path.GetFileName(r.Archivo)}"
                          + (r.Exito ? $" · {r.Bytes / 1024.0 / 1024:0.0} MB" : " · " + r.Detalle)
            });
    }

    private void ElegirCarpeta()
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta para los backups" };
        if (dlg.ShowDialog(this) == true) _txtRuta.Text = dlg.FolderName;
    }

    private void GuardarConfig()
    {
        if (!TimeSpan.TryParse(_txtHora.Text, CultureInfo.InvariantCulture, out var h) || h < TimeSpan.Zero || h >= TimeSpan.FromDays(1))
        {
            MessageBox.Show(this, "Escriba la hora en formato de 24 horas, por ejemplo 18:00.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            var cfg = ServicioBackup.LeerConfig();
            cfg.Automatico = _chkAutomatico.IsChecked == true;
            cfg.Hora = h.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            cfg.Ruta = _txtRuta.Text;
            ServicioBackup.GuardarConfig(cfg);
            ServicioBackup.AsegurarCarpetas();
            _txtHora.Text = cfg.Hora;
            _estado.Text = "Configuración guardada" + (cfg.Automatico ? $": backup diario a las {ServicioBackup.Hora12(cfg.HoraDia)}" : "")
                           + ". Carpeta en uso: " + ServicioBackup.Raiz;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo guardar la configuración:\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task CrearAsync()
    {
        IsEnabled = false;
        try
        {
            var r = await BackupProgresoWindow.MostrarMientrasAsync(this, "Creando backup", DateTime.Now,
                p => ServicioBackup.CrearAsync("Manual", p));
            _estado.Text = r.Exito ? "Backup creado: " + r.Archivo : "No se pudo crear el backup: " + r.Detalle;
            Llenar();
        }
        finally { IsEnabled = true; }
    }

    private async Task RestaurarAsync(string archivo)
    {
        if (!File.Exists(archivo)) { _estado.Text = "No se encuentra el archivo " + archivo; return; }
        if (MessageBox.Show(this, $"Se reemplazará TODA la información actual por la del backup «{Path.GetFileName(archivo)}».\n\n¿Desea continuar?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        IsEnabled = false;
        try
        {
            var r = await Task.Run(() => ServicioBackup.Restaurar(archivo));
            if (r.Exito)
            {
                Restaurado = true;
                MessageBox.Show(this, "Backup restaurado. El programa se reiniciará.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return;
            }
            MessageBox.Show(this, "No se pudo restaurar el backup:\n\n" + r.Detalle, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            Llenar();
        }
        finally { IsEnabled = true; }
    }
}

/*
 * Runs a technical audit of this machine and shows the results in a window, grouped by section,
 * next to the changes since the previous month's saved copy. The scan starts when the window loads
 * and again on each rescan click. EscanearAsync gathers the screen size, DPI, installed fonts and
 * database state, awaits the print profiles and passes everything to AuditoriaTecnica. It reads
 * the previous month's copy, saves the current one and calls Mostrar, which rebuilds the panel
 * with Titulo and Fila. _actual and _anterior hold the latest scan and the prior copy, and
 * ExportarPdf reads both, so the PDF button stays disabled until a scan succeeds.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;

namespace Protocolo.App.Vistas;

/// <summary>
/// Auditoría técnica: revisa el equipo, las impresoras, los requisitos previos y la
/// calibración. Guarda una copia de cada mes (respaldo de la calibración) y la compara
/// con el mes anterior para detectar cambios.
/// </summary>
public sealed class AuditoriaWindow : Window
{
    /// <summary>
    /// Shared colour brushes: Verde marks passing checks, Rojo failing ones, Suave neutral text and
    /// Azul headings and summary lines.
    /// </summary>
    private static readonly Brush Verde = new SolidColorBrush(Color.FromRgb(14, 159, 110));
    private static readonly Brush Rojo = new SolidColorBrush(Color.FromRgb(220, 38, 38));
    private static readonly Brush Suave = new SolidColorBrush(Color.FromRgb(91, 100, 117));
    private static readonly Brush Azul = new SolidColorBrush(Color.FromRgb(31, 58, 104));

    /// <summary>
    /// A provider rather than a list, so every scan awaits it again and gets the current print
    /// profiles.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<PerfilImpresion>>> _perfiles;
    private readonly string? _textoLicencia;
    private readonly bool _licenciaVigente;

    /// <summary>
    /// Scrollable body of the report; every scan and every Mostrar call clears it and adds all of
    /// its children again.
    /// </summary>
    private readonly StackPanel _contenido = new() { Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Disabled so the user cannot toggle it; it only shows whether the last scan met the
    /// requirements.
    /// </summary>
    private readonly CheckBox _chkCumple = new()
    {
        IsEnabled = false, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8)
    };
    private readonly TextBlock _estado = new() { Foreground = Suave, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Starts disabled and is enabled only at the end of a successful scan, so ExportarPdf normally
    /// has a result to export.
    /// </summary>
    private readonly Button _btnPdf = new() { Content = "📄 Exportar PDF", IsEnabled = false };
    private readonly Button _btnEscanear = new() { Content = "↻ Volver a escanear", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// _actual is the latest scan result; _anterior is the previous month's copy, or null when none
    /// has been saved yet.
    /// </summary>
    private ResultadoAuditoria? _actual, _anterior;

    public AuditoriaWindow(Window duenio, Func<Task<IReadOnlyList<PerfilImpresion>>> perfiles,
                           string? textoLicencia, bool licenciaVigente)
    {
        _perfiles = perfiles;
        _textoLicencia = textoLicencia;
        _licenciaVigente = licenciaVigente;

        Title = "Auditoría técnica";
        Owner = duenio;
        Width = 860;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));

        var raiz = new DockPanel { Margin = new Thickness(20) };
        var cabecera = new StackPanel();
        // FindResource throws if the application resources lack the key, so the Titulo,
        // BotonPrincipal and BotonAccion styles must exist.
        cabecera.Children.Add(new TextBlock { Text = "Auditoría técnica", Style = (Style)Application.Current.FindResource("Titulo") });
        cabecera.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Suave, Margin = new Thickness(0, -6, 0, 0),
            Text = "Revisa este equipo: sistema operativo, impresoras (marca, modelo, driver y su ruta, tamaños de hoja), requisitos previos, calibración y licencia. Cada revisión guarda una copia del mes (respaldo de la calibración) para comparar con el mes anterior."
        });
        cabecera.Children.Add(_chkCumple);
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var pie = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var acciones = new StackPanel { Orientation = Orientation.Horizontal };
        _btnPdf.Style = (Style)Application.Current.FindResource("BotonPrincipal");
        var cerrar = new Button { Content = "Cerrar", Style = (Style)Application.Current.FindResource("BotonAccion"), IsCancel = true };
        acciones.Children.Add(_btnEscanear);
        acciones.Children.Add(_btnPdf);
        acciones.Children.Add(cerrar);
        DockPanel.SetDock(acciones, Dock.Right);
        pie.Children.Add(acciones);
        // Added after the action buttons, so as the DockPanel's last child the status text fills
        // the space to their left.
        pie.Children.Add(_estado);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);

        // The report border is the root's last child, so it fills the space between the header and
        // the footer.
        raiz.Children.Add(new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(213, 218, 227)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 6, 10),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _contenido }
        });

        Content = raiz;
        _btnEscanear.Click += async (_, _) => await EscanearAsync();
        _btnPdf.Click += (_, _) => ExportarPdf();
        // The first scan starts automatically once the window is loaded.
        Loaded += async (_, _) => await EscanearAsync();
    }

    private async Task EscanearAsync()
    {
        // Both buttons are disabled while the scan runs, so a second scan cannot overlap and no
        // partial result can be exported.
        _btnEscanear.IsEnabled = _btnPdf.IsEnabled = false;
        _contenido.Children.Clear();
        _contenido.Children.Add(new TextBlock
        {
            Text = "Escaneando el equipo y las impresoras… (las impresoras de red pueden tardar unos segundos)",
            Foreground = Suave, Margin = new Thickness(0, 10, 0, 0)
        });
        _chkCumple.Content = "Revisando requisitos previos…";
        // Null leaves the box in its indeterminate state while the requirements are being checked.
        _chkCumple.IsChecked = null;
        try
        {
            // The DPI scale turns the device-independent screen size into physical pixels. For
            // example, a 1920-pixel-wide screen at 150% reports 1280 here, and 1280 × 1.5 gives
            // 1920.
            var dpi = VisualTreeHelper.GetDpi(this);
            Protocolo.Data.ServicioDatos.EstadoBase? baseDatos = null;
            // A database failure is only logged: baseDatos stays null and the audit goes on
            // without it.
            try { baseDatos = await Servicios.Datos.EstadoBaseAsync(); }
            catch (Exception ex) { Bitacora.Error("Auditoría: revisar base de datos", ex); }

            var pantalla = new DatosPantalla(
                (int)(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX),
                (int)(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY),
                dpi.DpiScaleX,
                Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase),
                baseDatos,
                Servicios.Licencias.Hoy);

            _actual = await AuditoriaTecnica.EscanearAsync(
                perfiles: await _perfiles(),
                textoLicencia: _textoLicencia, licenciaVigente: _licenciaVigente, pantalla: pantalla);

            // The previous month's copy is read before the current result is saved.
            _anterior = AuditoriaTecnica.MesAnterior(_actual.Fecha);

            AuditoriaTecnica.GuardarMes(_actual);
            Mostrar();
            // For example, a scan made at 14:05 shows "Revisado el dd/MM/yyyy 14:05", followed by
            // the month it was compared with, or a note that no earlier copy exists.
            _estado.Text = $"Revisado el {_actual.Fecha:dd/MM/yyyy HH:mm}. Copia del mes guardada"
                         + (_anterior == null ? " (aún no hay copia de meses anteriores)."
                                              : $"; comparado con {_anterior.Mes}.");
            _btnPdf.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any failure in the steps above ends up here, so the PDF button stays disabled.
            Bitacora.Error("Auditoría técnica", ex);
            // The box leaves its «checking» state: the requirements were not confirmed.
            _chkCumple.IsChecked = false;
            _chkCumple.Content = "No se pudieron revisar los requisitos previos";
            _chkCumple.Foreground = Rojo;
            _contenido.Children.Clear();
            _contenido.Children.Add(new TextBlock
            {
                Text = "No se pudo completar la auditoría: " + ex.Message, Foreground = Rojo, TextWrapping = TextWrapping.Wrap
            });
        }
        finally
        {
            // Runs on success and on failure, so the user can always try another scan.
            _btnEscanear.IsEnabled = true;
        }
    }

    private void Mostrar()
    {
        // Only EscanearAsync calls this, right after setting _actual, so the null-forgiving
        // operator holds.
        var r = _actual!;
        // Returns the value of the first item with that section and key, or "?" when there is
        // none.
        string Dato(string sec, string clave) => r.Items.FirstOrDefault(i => i.Seccion == sec && i.Clave == clave)?.Valor ?? "?";

        _contenido.Children.Clear();
        _chkCumple.IsChecked = r.CumpleRequisitos;
        _chkCumple.Content = r.CumpleRequisitos
            ? "Cumple con todos los requisitos previos para que el sistema funcione"
            : "NO cumple con todos los requisitos previos (revise los marcados en rojo)";
        _chkCumple.Foreground = r.CumpleRequisitos ? Verde : Rojo;

        // Resumen en palabras sencillas (el resto del detalle está más abajo)
        var conectado = r.Items.FirstOrDefault(i => i.Clave == "Conexión a internet")?.Ok == true;
        _contenido.Children.Add(new TextBlock
        {
            Text = $"🖥 Equipo: {r.Equipo}   ·   📶 Wi-Fi: {Dato("Red e internet", "Red Wi-Fi conectada")}",
            FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Azul, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        });
        _contenido.Children.Add(new TextBlock
        {
            Text = $"🌐 Internet: {Dato("Red e internet", "Conexión a internet")}",
            FontWeight = FontWeights.SemiBold, Foreground = conectado ? Verde : Rojo,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        });
        // Instalación y restauraciones
        var ultimaRestauracion = r.Items.FirstOrDefault(i => i.Seccion == "Instalación y restauraciones"
                                                          && i.Clave.StartsWith("Restauración ", StringComparison.Ordinal));
        _contenido.Children.Add(new TextBlock
        {
            Text = $"📅 Instalado: {Dato("Instalación y restauraciones", "Fecha de instalación")}"
                 + (ultimaRestauracion == null ? "   ·   ♻ Sin restauraciones"
                                               : $"   ·   ♻ Última restauración: {ultimaRestauracion.Clave.Replace("Restauración ", "")}"),
            Foreground = Azul, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        });
        var backup = r.Items.FirstOrDefault(i => i.Seccion == "Backup" && i.Clave == "Último backup");
        // The backup box appears only if the scan reported that item; it is green when Ok is true
        // and red otherwise, including null.
        if (backup != null)
        {
            _contenido.Children.Add(new Border
            {
                Background = backup.Ok == true ? new SolidColorBrush(Color.FromRgb(231, 247, 239))
                                               : new SolidColorBrush(Color.FromRgb(253, 236, 236)),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 4, 0, 4),
                Child = new TextBlock
                {
                    Text = $"🛡 Último backup: {backup.Valor}",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = backup.Ok == true ? Verde : Rojo,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        // Comparar gets _anterior even when it is null, but its result is shown only when a
        // previous copy exists.
        var cambios = AuditoriaTecnica.Comparar(_anterior, r);
        if (_anterior != null)
        {
            Titulo(cambios.Count == 0
                       ? $"Sin cambios respecto a {_anterior.Mes}"
                       : $"Cambios respecto a {_anterior.Mes} ({cambios.Count})",
                   new SolidColorBrush(Color.FromRgb(180, 83, 9)));
            foreach (var c in cambios)
                Fila($"{c.Seccion} › {c.Clave}", $"«{c.Antes}» → «{c.Ahora}»", null, new SolidColorBrush(Color.FromRgb(180, 83, 9)));
        }

        // GroupBy keeps sections in the order they first appear in Items, and items keep their
        // original order within each section.
        foreach (var grupo in r.Items.GroupBy(i => i.Seccion))
        {
            Titulo(grupo.Key, Azul);
            foreach (var item in grupo) Fila(item.Clave, item.Valor, item.Ok);
        }
    }

    /// <summary>
    /// Adds a bold section heading in the given colour, with extra space above it.
    /// </summary>
    private void Titulo(string texto, Brush color) =>
        _contenido.Children.Add(new TextBlock
        {
            Text = texto, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = color,
            Margin = new Thickness(0, 14, 0, 4)
        });

    /// <summary>
    /// Adds one row to the report in three columns: a 24-pixel mark, a 250-pixel key and the value
    /// filling the rest. A given colour tints the key and the value, but a false Ok still forces
    /// the value to red.
    /// </summary>
    private void Fila(string clave, string valor, bool? ok, Brush? color = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The mark is ✔ when Ok is true, ✖ when it is false and a neutral bullet when it is null.
        var marca = new TextBlock { Text = ok == null ? "•" : (ok == true ? "✔" : "✖"), FontWeight = FontWeights.Bold,
            Foreground = ok == null ? Suave : (ok == true ? Verde : Rojo) };
        var nombre = new TextBlock { Text = clave, Foreground = color ?? Suave, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0) };
        // A read-only, borderless TextBox instead of a TextBlock lets the user select and copy the
        // value.
        var detalle = new TextBox
        {
            Text = valor, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap, Foreground = ok == false ? Rojo : (color ?? Brushes.Black),
            FontWeight = ok == false ? FontWeights.SemiBold : FontWeights.Normal
        };

        Grid.SetColumn(nombre, 1);
        Grid.SetColumn(detalle, 2);
        grid.Children.Add(marca);
        grid.Children.Add(nombre);
        grid.Children.Add(detalle);
        _contenido.Children.Add(grid);
    }

    private void ExportarPdf()
    {
        // Returns without doing anything if no scan has finished yet.
        if (_actual == null) return;
        var guardar = new SaveFileDialog
        {
            Title = "Exportar auditoría técnica",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"Auditoria-tecnica-{_actual.Equipo}-{_actual.Fecha:yyyy-MM-dd}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool, so anything other than true, such as a cancel, ends
        // the export.
        if (guardar.ShowDialog(this) != true) return;
        try
        {
            // Passes the previous copy as well as the current result.
            AuditoriaTecnica.ExportarPdf(guardar.FileName, _actual, _anterior);
            _estado.Text = "PDF guardado: " + guardar.FileName;
            if (MessageBox.Show(this, "PDF guardado.\n\n¿Desea abrirlo ahora?", Title, MessageBoxButton.YesNo,
                                MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(guardar.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed save only shows a warning, and the status line keeps its previous text.
            MessageBox.Show(this, "No se pudo guardar el PDF:\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

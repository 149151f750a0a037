using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;

namespace Protocolo.App.Vistas;

/// <summary>
/// «Estructura del protocolo»: numeración y posición de las escrituras de un tomo, editables,
/// con las diferencias que encuentra <see cref="RevisionEstructura"/> y su corrección. Al
/// guardar, cada escritura cambiada pasa por la función recibida.
/// </summary>
public sealed class EstructuraProtocoloWindow : Window
{
    private readonly int _renglonesPorCara;
    private readonly Func<Escritura, Task> _guardar;
    private readonly Guid? _abierta;
    // Deeds loaded per book stay in memory, so edits survive switching books until saved.
    private readonly Dictionary<Guid, List<Escritura>> _porLibro = new();
    private readonly HashSet<Escritura> _cambiadas = new();
    private readonly ComboBox _libro = new() { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly DataGrid _tabla = new()
    {
        AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column
    };
    private readonly StackPanel _diferencias = new();
    private readonly TextBlock _estado = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
    private bool _guardado;

    /// <summary>true si se guardó al menos una escritura.</summary>
    public bool HuboCambios { get; private set; }

    public EstructuraProtocoloWindow(Window duenio, List<LibroProtocolo> libros, Guid libroId, Guid? escrituraAbiertaId,
                                     int renglonesPorCara, Func<Escritura, Task> guardar)
    {
        _renglonesPorCara = renglonesPorCara;
        _guardar = guardar;
        _abierta = escrituraAbiertaId;
        Title = "Estructura del protocolo";
        Owner = duenio;
        Width = 1000;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        Columna("N.°", "Numero");
        _tabla.Columns.Add(new DataGridTextColumn { Header = "Fecha", IsReadOnly = true, Binding = new Binding("Fecha") { StringFormat = "dd/MM/yyyy HH:mm" } });
        _tabla.Columns.Add(new DataGridTextColumn { Header = "Acto", IsReadOnly = true, Binding = new Binding("Acto"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Columna("Folio inicio", "FolioInicio");
        ColumnaLista("Cara inicio", "CaraInicio", Enum.GetValues<Cara>());
        Columna("Renglón inicio", "RenglonInicio");
        Columna("Folio fin", "FolioFin");
        ColumnaLista("Cara fin", "CaraFin", Enum.GetValues<Cara>());
        Columna("Renglón fin", "RenglonFin");
        ColumnaLista("Estado", "Estado", Enum.GetValues<EstadoEscritura>());
        _tabla.CellEditEnding += (_, a) =>
        {
            if (a.EditAction != DataGridEditAction.Commit) return;
            _cambiadas.Add((Escritura)a.Row.Item);
            // The edited value reaches the deed only after this event, so the review runs next.
            Dispatcher.InvokeAsync(Revisar);
        };

        var raiz = new DockPanel { Margin = new Thickness(16) };
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(new TextBlock { Text = "Tomo:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        cabecera.Children.Add(_libro);
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var pie = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var acciones = new StackPanel { Orientation = Orientation.Horizontal };
        var btnGuardar = new Button { Content = "Guardar cambios", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        btnGuardar.Click += async (_, _) => await GuardarAsync();
        acciones.Children.Add(btnGuardar);
        acciones.Children.Add(new Button { Content = "Cerrar", IsCancel = true, Padding = new Thickness(14, 5, 14, 5) });
        DockPanel.SetDock(acciones, Dock.Right);
        pie.Children.Add(acciones);
        pie.Children.Add(_estado);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);

        var revision = new DockPanel { Height = 220, Margin = new Thickness(0, 10, 0, 0) };
        var titulo = new TextBlock { Text = "Diferencias encontradas", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(titulo, Dock.Top);
        revision.Children.Add(titulo);
        revision.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _diferencias });
        DockPanel.SetDock(revision, Dock.Bottom);
        raiz.Children.Add(revision);
        raiz.Children.Add(_tabla);
        Content = raiz;

        _libro.ItemsSource = libros;
        _libro.SelectionChanged += async (_, _) => await CargarAsync();
        Loaded += (_, _) => _libro.SelectedItem = libros.FirstOrDefault(l => l.Id == libroId) ?? libros.FirstOrDefault();
        Closing += (_, e) =>
        {
            if (_guardado || _cambiadas.Count == 0) return;
            e.Cancel = MessageBox.Show(this, "Hay cambios sin guardar. ¿Cerrar sin guardarlos?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes;
        };
    }

    /// <summary>Copia numeración, fecha, posición y estado (todo lo que esta ventana cambia), no el texto.</summary>
    public static void CopiarEstructura(Escritura origen, Escritura destino)
    {
        destino.Numero = origen.Numero;
        destino.Fecha = origen.Fecha;
        destino.FolioInicio = origen.FolioInicio;
        destino.CaraInicio = origen.CaraInicio;
        destino.RenglonInicio = origen.RenglonInicio;
        destino.FolioFin = origen.FolioFin;
        destino.CaraFin = origen.CaraFin;
        destino.RenglonFin = origen.RenglonFin;
        destino.Estado = origen.Estado;
        destino.FechaRemisionIndice = origen.FechaRemisionIndice;
    }

    private void Columna(string titulo, string ruta) =>
        _tabla.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new Binding(ruta) { TargetNullValue = "" } });

    private void ColumnaLista(string titulo, string ruta, System.Collections.IEnumerable valores) =>
        _tabla.Columns.Add(new DataGridComboBoxColumn { Header = titulo, ItemsSource = valores, SelectedItemBinding = new Binding(ruta) });

    private LibroProtocolo? Libro => _libro.SelectedItem as LibroProtocolo;
    private List<Escritura> Escrituras => Libro != null && _porLibro.TryGetValue(Libro.Id, out var l) ? l : [];

    private async Task CargarAsync()
    {
        if (Libro is not { } libro) return;
        try
        {
            if (!_porLibro.ContainsKey(libro.Id))
                _porLibro[libro.Id] = await Servicios.Datos.EscriturasAsync(libro.Id);
        }
        catch (Exception ex)
        {
            Bitacora.Error("Estructura del protocolo: cargar escrituras", ex);
            _estado.Text = "No se pudieron leer las escrituras: " + ex.Message;
            return;
        }
        _tabla.ItemsSource = Escrituras;
        _tabla.SelectedItem = Escrituras.FirstOrDefault(x => x.Id == _abierta);
        if (_tabla.SelectedItem != null) _tabla.ScrollIntoView(_tabla.SelectedItem);
        Revisar();
    }

    private void Revisar()
    {
        _diferencias.Children.Clear();
        if (Libro is not { } libro) return;
        var escrituras = Escrituras;
        foreach (var e in escrituras)
            foreach (var d in RevisionEstructura.Revisar(e, libro, escrituras, _renglonesPorCara))
            {
                var fila = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                if (d.Corregir is { } corregir)
                {
                    var boton = new Button { Content = "Corregir", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(8, 0, 0, 0) };
                    var escritura = e;
                    boton.Click += (_, _) =>
                    {
                        _tabla.CommitEdit(DataGridEditingUnit.Row, true);
                        corregir();
                        _cambiadas.Add(escritura);
                        _tabla.Items.Refresh();
                        Revisar();
                    };
                    DockPanel.SetDock(boton, Dock.Right);
                    fila.Children.Add(boton);
                }
                fila.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = $"N.° {e.Numero} · {d.Seccion} › {d.Campo}: «{d.Actual}» → {d.Esperado}"
                });
                _diferencias.Children.Add(fila);
            }
        if (_diferencias.Children.Count == 0)
            _diferencias.Children.Add(new TextBlock { Text = "Sin diferencias en este tomo.", Foreground = Brushes.SeaGreen });
        _estado.Text = _cambiadas.Count == 0 ? "" : $"{_cambiadas.Count} escritura(s) con cambios sin guardar.";
    }

    private async Task GuardarAsync()
    {
        _tabla.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            foreach (var e in _cambiadas.ToList())
            {
                await _guardar(e);
                _cambiadas.Remove(e);
                HuboCambios = true;
            }
            _guardado = true;
            Close();
        }
        catch (Exception ex)
        {
            Bitacora.Error("Estructura del protocolo: guardar", ex);
            _estado.Text = "No se pudo guardar: " + ex.Message;
        }
    }
}

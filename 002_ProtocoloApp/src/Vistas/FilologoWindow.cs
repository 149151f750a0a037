using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Protocolo.App.Infraestructura;

namespace Protocolo.App.Vistas;

/// <summary>
/// «Filólogo»: recorre los posibles errores de ortografía y de tildes con sus sugerencias.
/// Cada uno se puede cambiar, omitir o agregar al diccionario personal. DialogResult true
/// = seguir (imprimir); false = detener para corregir.
/// </summary>
public sealed class FilologoWindow : Window
{
    private string _texto;
    private readonly List<ErrorTexto> _errores;
    private readonly HashSet<string> _omitidas = new(StringComparer.OrdinalIgnoreCase);
    private readonly ListBox _lista = new() { Width = 220 };
    private readonly TextBlock _contexto = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
    private readonly ListBox _sugerencias = new() { Height = 140 };
    private readonly TextBox _cambiar = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _quedan = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
    private readonly StackPanel _acciones = new() { Orientation = Orientation.Horizontal };

    /// <summary>Palabras que el usuario decidió no corregir.</summary>
    public IEnumerable<string> Omitidas => _omitidas;
    /// <summary>El texto con las correcciones aplicadas.</summary>
    public string TextoFinal => _texto;

    public FilologoWindow(Window duenio, string texto, List<ErrorTexto> errores, bool permitirDetener)
    {
        _texto = texto;
        _errores = errores.OrderBy(e => e.Inicio).ToList();
        Title = "Filólogo — ortografía y tildes";
        Owner = duenio;
        Width = 720;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var raiz = new DockPanel { Margin = new Thickness(16) };
        var pie = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var botones = new StackPanel { Orientation = Orientation.Horizontal };
        var seguir = new Button { Content = permitirDetener ? "Seguir con la impresión" : "Terminar", IsDefault = true, Padding = new Thickness(14, 5, 14, 5) };
        seguir.Click += (_, _) => DialogResult = true;
        botones.Children.Add(seguir);
        if (permitirDetener)
            botones.Children.Add(new Button { Content = "Detener para corregir", IsCancel = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) });
        DockPanel.SetDock(botones, Dock.Right);
        pie.Children.Add(botones);
        pie.Children.Add(_quedan);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);

        DockPanel.SetDock(_lista, Dock.Left);
        raiz.Children.Add(_lista);
        var detalle = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        detalle.Children.Add(_contexto);
        detalle.Children.Add(new TextBlock { Text = "Sugerencias:" });
        detalle.Children.Add(_sugerencias);
        detalle.Children.Add(new TextBlock { Text = "Cambiar por:", Margin = new Thickness(0, 8, 0, 0) });
        detalle.Children.Add(_cambiar);
        Accion("Cambiar", Cambiar);
        Accion("Omitir", () => Quitar(Actual!.Palabra, omitir: true));
        Accion("Agregar al diccionario", () => { Funciones.AgregarAlDiccionario(Actual!.Palabra); Quitar(Actual!.Palabra, omitir: false); });
        detalle.Children.Add(_acciones);
        raiz.Children.Add(detalle);
        Content = raiz;

        _lista.SelectionChanged += (_, _) => Mostrar();
        _sugerencias.SelectionChanged += (_, _) => { if (_sugerencias.SelectedItem is string s) _cambiar.Text = s; };
        Llenar(0);
    }

    private ErrorTexto? Actual => (_lista.SelectedItem as ListBoxItem)?.Tag as ErrorTexto;

    private void Accion(string texto, Action accion)
    {
        var b = new Button { Content = texto, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => { if (Actual != null) accion(); };
        _acciones.Children.Add(b);
    }

    private void Llenar(int seleccion)
    {
        _lista.Items.Clear();
        foreach (var e in _errores)
            _lista.Items.Add(new ListBoxItem { Tag = e, Content = $"{e.Palabra}  ({(e.Tipo == TipoError.Tilde ? "tilde" : "ortografía")})" });
        _quedan.Text = _errores.Count == 0 ? "No quedan errores por revisar." : $"Quedan {_errores.Count} posible(s) error(es).";
        _lista.SelectedIndex = Math.Min(seleccion, _errores.Count - 1);
        Mostrar();
    }

    private void Mostrar()
    {
        _contexto.Inlines.Clear();
        _sugerencias.ItemsSource = null;
        _cambiar.Text = "";
        _acciones.IsEnabled = Actual != null;
        if (Actual is not { } e) return;
        // Up to 60 characters each side of the word show where it is in the text.
        int desde = Math.Max(0, e.Inicio - 60), hasta = Math.Min(_texto.Length, e.Inicio + e.Largo + 60);
        _contexto.Inlines.Add(new Run((desde > 0 ? "…" : "") + _texto[desde..e.Inicio]));
        _contexto.Inlines.Add(new Bold(new Run(_texto.Substring(e.Inicio, e.Largo))) { Foreground = Brushes.Firebrick });
        _contexto.Inlines.Add(new Run(_texto[(e.Inicio + e.Largo)..hasta] + (hasta < _texto.Length ? "…" : "")));
        _sugerencias.ItemsSource = e.Sugerencias;
        if (e.Sugerencias.Count > 0) _sugerencias.SelectedIndex = 0;
    }

    private void Cambiar()
    {
        var e = Actual!;
        string nueva = _cambiar.Text;
        if (nueva.Length == 0) return;
        int indice = _errores.IndexOf(e);
        _texto = _texto[..e.Inicio] + nueva + _texto[(e.Inicio + e.Largo)..];
        _errores.RemoveAt(indice);
        // Errors after the changed word move by the difference in length.
        int delta = nueva.Length - e.Largo;
        for (int i = indice; i < _errores.Count; i++)
            _errores[i] = _errores[i] with { Inicio = _errores[i].Inicio + delta };
        Llenar(indice);
    }

    /// <summary>Quita de la lista todas las apariciones de la palabra (sin distinguir mayúsculas).</summary>
    private void Quitar(string palabra, bool omitir)
    {
        if (omitir) _omitidas.Add(palabra);
        int indice = _lista.SelectedIndex;
        _errores.RemoveAll(x => string.Equals(x.Palabra, palabra, StringComparison.OrdinalIgnoreCase));
        Llenar(indice);
    }
}

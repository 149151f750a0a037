/*
 * Edits a print profile's measurements in a dialog. Fields are loaded from a PerfilImpresion,
 * edited in millimetres or centimetres, and written back only when Guardar_Click finds the
 * geometry valid. Every length box holds display units: L turns millimetres into display text and
 * NL turns text back through Factor, so the stored profile is always in millimetres. Each edit
 * rebuilds a scratch profile through Volcar and GeometriaHoja to refresh the bottom margin, the
 * printable area and the warnings. Per-field "↺" hints, unit-dependent labels and the paper-size
 * combo are kept in step by TextChanged handlers, which the constructor attaches only after the
 * first load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static Protocolo.App.Infraestructura.Servicios;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Protocolo.Impresion;

namespace Protocolo.App.Vistas;

/// <summary>Editor de medidas de un perfil de impresión.</summary>
public partial class MedidasWindow : Window
{
    // Colores de borde por margen: azul = superior, verde = izquierdo, naranja = derecho, morado = renglón.
    internal static void ColorearCampos(string hex, TextBox[] campos)
    {
        // ColorConverter parses the hex string, so "#1F6FE0" gives the blue used for top margins;
        // a string it cannot parse throws here.
        Color c = (Color)ColorConverter.ConvertFromString(hex);
        foreach (var tb in campos)
        {
            tb.BorderBrush = new SolidColorBrush(c);
            tb.BorderThickness = new Thickness(2);
            // The background reuses the border colour at alpha 24 of 255, a faint tint of the same
            // hue.
            tb.Background = new SolidColorBrush(Color.FromArgb(24, c.R, c.G, c.B));
            tb.FontWeight = FontWeights.SemiBold;
        }
    }

    /// <summary>
    /// The profile being edited; it is written only by the Volcar call in Guardar_Click after
    /// validation, so closing the window any other way leaves it unchanged.
    /// </summary>
    private readonly PerfilImpresion _perfil;
    /// <summary>
    /// Set while the confirmation box for unchecking Compensar is open, so a nested Unchecked call
    /// only restyles the box instead of prompting again.
    /// </summary>
    private bool _confirmandoCompensar;
    /// <summary>
    /// Set while code writes PAncho/PAlto or selects a paper size, so the combo and the size boxes
    /// don't keep re-updating each other.
    /// </summary>
    private bool _cambiandoPapel;
    /// <summary>
    /// True when the length boxes show centimetres; Factor, Unidad, L and NL all depend on it.
    /// </summary>
    private bool _cm;

    // La unidad de pantalla se guarda en un archivo aparte.


    private static readonly string[] Colocaciones = ["Boca ABAJO (la cara que se imprime mira hacia abajo)", "Boca ARRIBA (la cara que se imprime mira hacia arriba)"];
    /// <summary>
    /// Index order matters: Cargar and Volcar map index 0 to the header entering first and index 1
    /// to the bottom entering first; Colocaciones likewise puts face down at 0.
    /// </summary>
    private static readonly string[] Entradas = ["La parte de ARRIBA (encabezado PROTOCOLO) entra primero", "La parte de ABAJO entra primero"];
    private static readonly Brush RojoTexto = new SolidColorBrush(Color.FromRgb(198, 40, 40));
    private static readonly Brush RojoFondo = new SolidColorBrush(Color.FromRgb(253, 236, 236));
    /// <summary>
    /// Brush for the "↺ default" hints placed next to each field.
    /// </summary>
    private static readonly Brush ColorIndicador = new SolidColorBrush(Color.FromRgb(194, 106, 0));

    public MedidasWindow(Window duenio, PerfilImpresion perfil)
    {
        // Creates the named controls that every step below uses.
        InitializeComponent();
        Owner = duenio;
        _perfil = perfil;
        CmbImpresora.ItemsSource = ServicioImpresion.Impresoras();
        CmbFuente.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList();
        CmbRelleno.ItemsSource = Enum.GetValues<EstiloRelleno>();
        CmbColocacion.ItemsSource = Colocaciones;
        CmbEntrada.ItemsSource = Entradas;
        CmbPapel.ItemsSource = TamanosPapel.Todos;

        // The saved unit is read before any box is filled, because Cargar formats every length
        // with L, which already divides by Factor.
        _cm = LeerUnidadCm();
        (_cm ? RbCm : RbMm).IsChecked = true;
        // Labels are captured before the indicators are built, so the "↺ 25 mm" hints created
        // later are not in the list; they get their unit from NumL's text function instead.
        CapturarTextosConUnidad(this);      // guarda los textos con «mm» para reetiquetarlos al cambiar de unidad
        ActualizarTextosUnidad();
        // Handlers are attached after the initial radio button is checked, so checking it does not
        // run CambiarUnidad.
        RbMm.Checked += (_, _) => CambiarUnidad(false);
        RbCm.Checked += (_, _) => CambiarUnidad(true);

        // Cargar runs before the TextChanged handlers below exist, so filling the boxes does not
        // trigger a Recalcular or a paper-size sync for each field; both are run once explicitly
        // afterwards.
        Cargar(perfil);

        // Recalcular la hoja conforme cambian márgenes/renglones.
        foreach (var tb in new[] { FSup, FIzq, FDer, VSup, VIzq, VDer, PAncho, PAlto, Renglones, AltoRenglon })
            tb.TextChanged += (_, _) => Recalcular();

        // Si cambia el tamaño de papel (a mano o con el combo), intentar encender el tamaño conocido que coincida.
        PAncho.TextChanged += (_, _) => SincronizarTamanoPapel();
        PAlto.TextChanged += (_, _) => SincronizarTamanoPapel();
        // Selects the known paper size that matches the loaded width and height, if there is one.
        SincronizarTamanoPapel();

        Recalcular();
        // Indicators are built after Cargar so their first refresh compares the loaded values with
        // the defaults.
        ConfigurarIndicadoresDefecto();
        ColorearCampos();

        // Unchecking asks for confirmation; checking only needs the style refreshed.
        ChkCompensar.Unchecked += ChkCompensar_Unchecked;
        ChkCompensar.Checked += (_, _) => EstiloCompensar();
        EstiloCompensar();
    }

    private void ChkCompensar_Unchecked(object sender, RoutedEventArgs e)
    {
        // Desmarcar pide confirmación: sin la compensación la impresión puede salir reducida en una esquina.
        if (_confirmandoCompensar || !IsLoaded) { EstiloCompensar(); return; }

        _confirmandoCompensar = true;
        // No is the default button, and any answer other than Yes checks the box again, which
        // raises Checked and restyles it.
        if (MessageBox.Show(this,
                "Atención: desactivar «Compensar el área no imprimible» puede causar que la impresión salga como un CUADRO PEQUEÑO con el texto, en una esquina de la hoja, y que los valores de calibración dejen de tener sentido.\n\n" +
                "Se recomienda dejarlo SIEMPRE activado.\n\n¿Desactivarlo de todos modos?",
                "Compensar área no imprimible", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            ChkCompensar.IsChecked = true;

        _confirmandoCompensar = false;
        EstiloCompensar();
    }

    private void EstiloCompensar()
    {
        // IsChecked is bool?, so an indeterminate state counts as off.
        bool on = ChkCompensar.IsChecked == true;
        ChkCompensar.Content = on
            ? "Compensar el área no imprimible que reporta el driver (debe estar ACTIVADO)"
            : "⚠ DESACTIVADO: Compensar el área no imprimible — la impresión puede salir como un cuadro pequeño. Actívelo.";
        ChkCompensar.Foreground = on ? SystemColors.ControlTextBrush : RojoTexto;
        ChkCompensar.Background = on ? Brushes.Transparent : RojoFondo;
        ChkCompensar.FontWeight = on ? FontWeights.Normal : FontWeights.Bold;
        ChkCompensar.Padding = new Thickness(4, 2, 4, 2);
    }

    private void CmbPapel_Changed(object sender, SelectionChangedEventArgs e)
    {
        var t = CmbPapel.SelectedItem as TamanoPapel;
        if (t is null) return;
        // The usage note is shown for every selection, custom sizes included.
        TxtUsoPapel.Text = t.Uso;
        // A custom size keeps whatever the operator typed, and during a sync started by the boxes
        // themselves the boxes are not rewritten.
        if (_cambiandoPapel || t.EsPersonalizado) return;

        _cambiandoPapel = true;
        // The table holds millimetres and L writes them in the current unit, e.g. 216 mm shows as
        // 21.6 in centimetre mode.
        PAncho.Text = L(t.AnchoMm);
        PAlto.Text = L(t.AltoMm);
        _cambiandoPapel = false;
    }

    // Si el operador teclea el tamaño, mostrar/prender el tamaño conocido que coincida (si sigue siendo personalizado, no quita nada).
    private void SincronizarTamanoPapel()
    {
        // Returns while code is writing the boxes, so a size chosen in the combo is not replaced
        // by a fresh detection from its own values.
        if (_cambiandoPapel || CmbPapel is null) return;
        // Both comma and dot are accepted as the decimal separator; an empty or half-typed box
        // leaves the current selection as it is.
        if (!double.TryParse(PAncho.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ancho))
            return;
        if (!double.TryParse(PAlto.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double alto))
            return;
        _cambiandoPapel = true;
        // Detectar receives millimetres: in centimetre mode "21.6" times Factor 10 gives 216.
        CmbPapel.SelectedItem = TamanosPapel.Detectar(ancho * Factor, alto * Factor);   // las cajas de medida muestran el ancho del factor actual
        _cambiandoPapel = false;
        if (CmbPapel.SelectedItem is TamanoPapel t) TxtUsoPapel.Text = t.Uso;
    }

    // Valores por defecto del TIPO de impresora que se está editando: los del Testimonio solo aplican al perfil de Testimonio.
    private PerfilImpresion Defecto => _perfil.Tipo == TipoHoja.Testimonio ? PerfilImpresion.NuevoTestimonio("") : new PerfilImpresion();

    // Cada campo lleva a su derecha un indicador «↺ valor» que aparece cuando el dato difiere del valor por defecto;
    // un clic sobre él lo restablece.
    private void ConfigurarIndicadoresDefecto()
    {
        // Defecto builds a new profile on each access, so d is a private copy that the lambdas
        // below close over. Testimonio profiles compare against NuevoTestimonio defaults and other
        // profiles against a parameterless PerfilImpresion.
        PerfilImpresion d = Defecto;
        NumL(FSup, d.FrenteSuperiorMm);
        NumL(FIzq, d.FrenteIzquierdoMm);
        NumL(FDer, d.FrenteDerechoMm);
        NumL(FCx, d.FrenteCalibracionXMm);
        NumL(FCy, d.FrenteCalibracionYMm);
        NumL(VSup, d.VueltoSuperiorMm);
        NumL(VIzq, d.VueltoIzquierdoMm);
        NumL(VDer, d.VueltoDerechoMm);
        NumL(VCx, d.VueltoCalibracionXMm);
        NumL(VCy, d.VueltoCalibracionYMm);
        NumL(PAncho, d.PapelAnchoMm);
        NumL(PAlto, d.PapelAltoMm);
        // Row count and font size have no unit and go through Num, so their defaults are never
        // divided by Factor.
        Num(Renglones, d.RenglonesPorCara);
        NumL(AltoRenglon, d.AltoRenglonMm);
        NumL(Elevacion, d.ElevacionTextoMm);
        NumL(Entrelinea, d.DesplazamientoEntrelineaMm);
        Num(TamFuente, d.FuenteTamanoPt);
        // The font combo is compared by its text, ignoring case and surrounding spaces, because it
        // is editable and may hold a name that is not in the list.
        Indicador(CmbFuente, d.FuenteNombre, () => string.Equals(CmbFuente.Text?.Trim(), d.FuenteNombre, StringComparison.OrdinalIgnoreCase), () => CmbFuente.Text = d.FuenteNombre);
        Indicador(CmbRelleno, d.Relleno.ToString(), () => CmbRelleno.SelectedItem is EstiloRelleno e && e == d.Relleno, () => CmbRelleno.SelectedItem = d.Relleno);
        Indicador(ChkJustificar, d.Justificar ? "sí" : "no", () => ChkJustificar.IsChecked == d.Justificar, () => ChkJustificar.IsChecked = d.Justificar);
        Indicador(ChkCompensar, d.CompensarAreaImprimible ? "marcado" : "sin marcar", () => ChkCompensar.IsChecked == d.CompensarAreaImprimible, () => ChkCompensar.IsChecked = d.CompensarAreaImprimible);
        Indicador(ChkPrevencion, d.ModoPrevencion ? "activado" : "desactivado", () => ChkPrevencion.IsChecked == d.ModoPrevencion, () => ChkPrevencion.IsChecked = d.ModoPrevencion);
        // Face down is index 0, matching Colocaciones and the mapping used in Cargar and Volcar.
        Indicador(CmbColocacion, d.HojaBocaAbajo ? "boca abajo" : "boca arriba", () => CmbColocacion.SelectedIndex == (d.HojaBocaAbajo ? 0 : 1), () => CmbColocacion.SelectedIndex = d.HojaBocaAbajo ? 0 : 1);
        Indicador(CmbEntrada, d.EncabezadoEntraPrimero ? "arriba primero" : "abajo primero", () => CmbEntrada.SelectedIndex == (d.EncabezadoEntraPrimero ? 0 : 1), () => CmbEntrada.SelectedIndex = d.EncabezadoEntraPrimero ? 0 : 1);
    }

    // Número sin unidad (renglones, tamaño de letra).
    private void Num(TextBox tb, double valorDefecto) =>
        Indicador(tb, F(valorDefecto), () => MismoNumero(tb.Text, valorDefecto), () => tb.Text = F(valorDefecto));

    // Longitud en milímetros: el valor por defecto se muestra y se restablece en la unidad de pantalla actual.
    private void NumL(TextBox tb, double valorDefectoMm) =>
        Indicador(tb, () => L(valorDefectoMm) + " " + Unidad, () => MismoNumero(tb.Text, valorDefectoMm / Factor), () => tb.Text = L(valorDefectoMm));

    /// <summary>
    /// Fixed-text overload: wraps the string in a function for the general Indicador.
    /// </summary>
    private void Indicador(FrameworkElement control, string textoDefecto, Func<bool> esDefecto, Action restaurar) =>
        Indicador(control, () => textoDefecto, esDefecto, restaurar);

    // Compara número contra número (sin comparar cadenas "2.5" vs "2,5").
    private static bool MismoNumero(string texto, double valor)
    {
        // Parses the same way N does, with comma or dot, so "2,5" and "2.5" both equal 2.5; text
        // that does not parse counts as different from the default.
        bool ok = double.TryParse(texto.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v);
        // The 0.0001 tolerance absorbs rounding from unit conversion: a 25 mm default compared in
        // centimetre mode checks the text's 2.5 against 25 / 10.
        return ok && Math.Abs(v - valor) < 0.0001;
    }

    // Coloca a la derecha del campo un indicador «↺ valor», visible solo cuando el campo difiere del valor por defecto.
    // Clic sobre «↺ valor» = restablecer.
    private void Indicador(FrameworkElement control, Func<string> textoDefecto, Func<bool> esDefecto, Action restaurar)
    {
        // The hint starts collapsed; the refrescar call at the end sets its real visibility.
        TextBlock hint = new()
        {
            Text = "↺ " + textoDefecto(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ColorIndicador,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = "Valor por defecto: " + textoDefecto() + ". Haga clic para restaurarlo.",
            Visibility = Visibility.Collapsed,
        };
        // A click runs restaurar, which writes the control; the control's own change event then
        // hides the hint.
        hint.MouseLeftButtonUp += (_, __) => restaurar();
        Envolver(control, hint);

        // textoDefecto is called again on each refresh, so length hints pick up the new unit after
        // CambiarUnidad.
        void refrescar()
        {
            hint.Text = "↺ " + textoDefecto();
            hint.ToolTip = "Valor por defecto: " + textoDefecto() + ". Haga clic para restaurarlo.";
            hint.Visibility = esDefecto() ? Visibility.Collapsed : Visibility.Visible;    // se oculta cuando está por defecto
        }
        // Kept so that CambiarUnidad can refresh every hint at once after switching the unit.
        _refrescosIndicadores.Add(refrescar);
        switch (control)
        {
            case TextBox tb: tb.TextChanged += (_, _) => refrescar(); break;
            case ComboBox cb:
                cb.SelectionChanged += (_, _) => refrescar();
                // For an editable combo SelectionChanged misses typing, so the TextChanged routed
                // event that bubbles up from its inner text box is handled too.
                if (cb.IsEditable)
                    cb.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => refrescar()));
                break;
            case CheckBox chk:
                chk.Checked += (_, _) => refrescar();
                chk.Unchecked += (_, _) => refrescar();
                break;
        }
        refrescar();
    }

    /// <summary>
    /// Replaces the control in its parent with a DockPanel that holds the hint on the right and the
    /// control filling the rest, at the same child index so the layout order is kept.
    /// </summary>
    private static void Envolver(FrameworkElement control, UIElement indicador)
    {
        // A control whose parent is not a Panel is left where it is, and in that case the hint is
        // not placed in the window at all.
        if (control.Parent is not Panel padre) return;
        int i = padre.Children.IndexOf(control);
        padre.Children.RemoveAt(i);
        DockPanel dp = new()
        {
            LastChildFill = true,
            Margin = control.Margin,
            HorizontalAlignment = control.HorizontalAlignment,
            VerticalAlignment = control.VerticalAlignment,
        };
        // The Grid position and spans move to the wrapper; outside a Grid these calls just read
        // and write default values.
        Grid.SetRow(dp, Grid.GetRow(control));
        Grid.SetColumn(dp, Grid.GetColumn(control));
        Grid.SetRowSpan(dp, Grid.GetRowSpan(control));
        Grid.SetColumnSpan(dp, Grid.GetColumnSpan(control));
        if (padre is DockPanel) DockPanel.SetDock(dp,  DockPanel.GetDock(control));
        // The wrapper has taken over the margin and alignment, so the control itself gets no
        // margin and spacing is not doubled.
        control.Margin = new Thickness(0);
        control.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(indicador, Dock.Right);
        // The hint is added before the control because LastChildFill gives the remaining width to
        // the last child.
        dp.Children.Add(indicador);
        dp.Children.Add(control);
        padre.Children.Insert(i, dp);
    }

    /// <summary>
    /// Loads the defaults into the screen only; _perfil changes only if Guardar is pressed
    /// afterwards.
    /// </summary>
    private void Restaurar_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "¿Volver todas las medidas a los valores por defecto?\n\nSe conservan el nombre del perfil y la impresora. Los cambios se aplican al presionar «Guardar cambios».",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var d = Defecto;
        // Name, printer and default flag are read from the screen so a reset keeps them.
        d.Nombre = TxtNombrePerfil.Text;
        d.Impresora = CmbImpresora.SelectedItem as string ?? "";
        d.Predeterminado = ChkPredeterminado.IsChecked == true;
        // At this point Cargar runs with the handlers attached, so each field it changes
        // recalculates and refreshes its hint.
        Cargar(d);
    }

    /// <summary>
    /// Fills every control from p, converting lengths to the current unit with L.
    /// </summary>
    private void Cargar(PerfilImpresion p)
    {
        TxtNombrePerfil.Text = p.Nombre;
        ChkPredeterminado.IsChecked = p.Predeterminado;
        FSup.Text = L(p.FrenteSuperiorMm);
        FIzq.Text = L(p.FrenteIzquierdoMm);
        FDer.Text = L(p.FrenteDerechoMm);
        FCx.Text = L(p.FrenteCalibracionXMm);
        FCy.Text = L(p.FrenteCalibracionYMm);
        VSup.Text = L(p.VueltoSuperiorMm);
        VIzq.Text = L(p.VueltoIzquierdoMm);
        VDer.Text = L(p.VueltoDerechoMm);
        VCx.Text = L(p.VueltoCalibracionXMm);
        VCy.Text = L(p.VueltoCalibracionYMm);
        PAncho.Text = L(p.PapelAnchoMm);
        PAlto.Text = L(p.PapelAltoMm);
        // The row count is an int and is written without unit conversion.
        Renglones.Text = p.RenglonesPorCara.ToString();
        AltoRenglon.Text = L(p.AltoRenglonMm);
        Elevacion.Text = L(p.ElevacionTextoMm);
        Entrelinea.Text = L(p.DesplazamientoEntrelineaMm);
        // An empty printer name selects the system's default printer.
        CmbImpresora.SelectedItem = string.IsNullOrEmpty(p.Impresora) ? ServicioImpresion.ImpresoraPredeterminada() : p.Impresora;
        CmbFuente.Text = p.FuenteNombre;
        TamFuente.Text = F(p.FuenteTamanoPt);
        CmbRelleno.SelectedItem = p.Relleno;
        ChkJustificar.IsChecked = p.Justificar;
        ChkCompensar.IsChecked = p.CompensarAreaImprimible;
        // Restyled only once the window is loaded; in the constructor EstiloCompensar is called at
        // the end.
        if (IsLoaded) EstiloCompensar();
        ChkPrevencion.IsChecked = p.ModoPrevencion;
        CmbColocacion.SelectedIndex = p.HojaBocaAbajo ? 0 : 1;
        CmbEntrada.SelectedIndex = p.EncabezadoEntraPrimero ? 0 : 1;
    }

    /// <summary>Vuelca la pantalla en el perfil; <c>false</c> si algún número no es válido.</summary>
    private bool Volcar(PerfilImpresion p)
    {
        // Any box that N cannot parse throws FormatException, caught below; the fields before it
        // are already written by then, so callers pass a scratch profile unless validation has
        // already succeeded.
        try
        {
            p.FrenteSuperiorMm = NL(FSup);
            p.FrenteIzquierdoMm = NL(FIzq);
            p.FrenteDerechoMm = NL(FDer);
            p.FrenteCalibracionXMm = NL(FCx);
            p.FrenteCalibracionYMm = NL(FCy);
            p.VueltoSuperiorMm = NL(VSup);
            p.VueltoIzquierdoMm = NL(VIzq);
            p.VueltoDerechoMm = NL(VDer);
            p.VueltoCalibracionXMm = NL(VCx);
            p.VueltoCalibracionYMm = NL(VCy);
            p.PapelAnchoMm = NL(PAncho);
            p.PapelAltoMm = NL(PAlto);
            // The cast truncates, so "30.7" rows becomes 30, and an empty box gives 0.
            p.RenglonesPorCara = (int)N(Renglones);
            p.AltoRenglonMm = NL(AltoRenglon);
            p.ElevacionTextoMm = NL(Elevacion);
            p.DesplazamientoEntrelineaMm = NL(Entrelinea);
            p.Impresora = CmbImpresora.SelectedItem as string ?? "";
            // An empty font box falls back to Times New Roman.
            p.FuenteNombre = string.IsNullOrWhiteSpace(CmbFuente.Text) ? "Times New Roman" : CmbFuente.Text.Trim();
            p.FuenteTamanoPt = N(TamFuente);
            p.Relleno = CmbRelleno.SelectedItem is EstiloRelleno r ? r : EstiloRelleno.Ninguno;
            p.Justificar = ChkJustificar.IsChecked == true;
            p.CompensarAreaImprimible = ChkCompensar.IsChecked == true;
            p.ModoPrevencion = ChkPrevencion.IsChecked == true;
            // Any index other than 1, including -1 for no selection, means face down; the next
            // line treats the header-first choice the same way.
            p.HojaBocaAbajo = CmbColocacion.SelectedIndex != 1;
            p.EncabezadoEntraPrimero = CmbEntrada.SelectedIndex != 1;
            // An empty name falls back to the printer name, or to "Perfil" when no printer is
            // selected.
            p.Nombre = string.IsNullOrWhiteSpace(TxtNombrePerfil.Text) ? (p.Impresora.Length > 0 ? p.Impresora : "Perfil") : TxtNombrePerfil.Text.Trim();
            p.Predeterminado = ChkPredeterminado.IsChecked == true;
            return true;
        }
        catch (FormatException ex)
        {
            // The message from N quotes the bad text and names the box by its tooltip or name.
            TxtValidacion.Text = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs on every margin, paper or row edit.
    /// </summary>
    private void Recalcular()
    {
        var p = new PerfilImpresion();
        // When a box does not parse, the previous results stay on screen and TxtValidacion shows
        // Volcar's error.
        if (!Volcar(p)) return;

        var hoja = GeometriaHoja.DesdePerfil(p);
        // InferiorResultanteMm returns millimetres, which are shown here in the current unit.
        FInf.Text = $"inferior: {L(hoja.InferiorResultanteMm(Cara.Frente))} {Unidad}";
        VInf.Text = $"inferior: {L(hoja.InferiorResultanteMm(Cara.Vuelto))} {Unidad}";
        FArea.Text = TextoArea(hoja, Cara.Frente);
        VArea.Text = TextoArea(hoja, Cara.Vuelto);
        // An empty list of errors clears the message line.
        TxtValidacion.Text = string.Join("  ", hoja.Validar());
    }

    // Colores por margen: azul superior, verde izquierdo, naranja derecho, morado renglón.
    private void ColorearCampos()
    {
        // The top margin and the vertical calibration share blue; the left margin and the
        // horizontal calibration share green.
        ColorearCampos("#1F6FE0", [FSup, VSup, FCy, VCy]);
        ColorearCampos("#0E9F6E", [FIzq, VIzq, FCx, VCx]);
        ColorearCampos("#D97706", [FDer, VDer]);
        ColorearCampos("#7C3AED", [AltoRenglon, ]);
    }

    /// <summary>
    /// Always reports centimetres, whatever the display unit. Width is the paper width minus the
    /// left and right margins, and height is rows times row height. Example: 216 − 25 − 15 = 176 mm
    /// gives 17.6 cm, and 30 rows × 8.5 mm = 255 mm gives 25.5 cm.
    /// </summary>
    private static string TextoArea(GeometriaHoja hoja, Cara cara)
    {
        GeometriaCara g = hoja.De(cara);
        double w = (hoja.PapelAnchoMm - g.IzquierdoMm - g.DerechoMm) / 10.0;
        double h = hoja.RenglonesPorCara * hoja.AltoRenglonMm / 10.0;
        return $"↔ {w.ToString("0.##")} cm\n↕ {h.ToString("0.##")} cm";
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // Writing first into a scratch profile means a parse error or a failed validation leaves
        // _perfil unchanged.
        var escrito = new PerfilImpresion();
        if (!Volcar(escrito)) return;
        var errores = GeometriaHoja.DesdePerfil(escrito).Validar();
        if (errores.Count > 0) { TxtValidacion.Text = string.Join("  ", errores); return; }   // no guardar medidas que dejarían la hoja ilegible

        // This second Volcar reads the same boxes that just parsed without error.
        Volcar(_perfil);
        // Setting DialogResult closes the window.
        DialogResult = true;
    }

    // ---- calibración -------------------------------------------------------

    private void CalibrarFrente_Click(object sender, RoutedEventArgs e) => Calibrar(Cara.Frente);
    private void CalibrarVuelto_Click(object sender, RoutedEventArgs e) => Calibrar(Cara.Vuelto);

    /// <summary>
    /// Prints with the values currently on screen, unsaved ones included, so a correction can be
    /// tried before pressing Guardar.
    /// </summary>
    private void Calibrar(Cara cara)
    {
        var p = new PerfilImpresion();
        if (!Volcar(p)) return;
        try
        {
            Infraestructura.Servicios.Impresion.ImprimirCalibracion(p, cara);
            // Success and failure are both logged with the profile name and printer; only a
            // success is counted in the statistics.
            Infraestructura.Bitacora.Impresion($"Calibración {cara}", "Calibración", p.Nombre, p.Impresora, 1, true, "");
            Infraestructura.Estadisticas.Registrar("Calibración", 1, 0);
            MessageBox.Show(this,
                "Página de calibración enviada a la impresora.\n\nMida con regla: si las marcas salen corridas, anote cuántos milímetros y póngalos en Calibración X (horizontal) o Y (vertical).",
                Title);
        }
        catch (Exception ex)
        {
            Infraestructura.Bitacora.Impresion($"Calibración {cara}", "Calibración", p.Nombre, p.Impresora, 1, false, ex.Message);
            Infraestructura.Bitacora.Error("Imprimir calibración", ex);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Simulacion_Click(object sender, RoutedEventArgs e)
    {
        var p = new PerfilImpresion();
        if (!Volcar(p)) return;

        // Simulación de prueba: el operador elige qué cara ver.
        var resp = DialogoCampos.Pedir(this, "Ver simulación",
            [new Campo("cara", "¿Qué cara quiere ver?", "Frente", ["Frente", "Vuelto"])],
            "Es solo una demostración: no se imprime nada.", "Ver");
        // Null means the dialog was cancelled.
        if (resp is null) return;

        // Any answer other than "Vuelto" shows the front.
        Cara cara = resp["cara"] == "Vuelto" ? Cara.Vuelto : Cara.Frente;
        // Uses the scratch profile, so the simulation reflects unsaved edits.
        PrepararHojaWindow.Confirmar(this, cara, 1, 1, 1, p, cara == Cara.Vuelto);
    }

    // ---- ayuda y corrección -----------------------------------------------

    private void Ayuda_Click(object sender, RoutedEventArgs e) => new AyudaMedidasWindow(this).Show();

    /// <summary>
    /// Turns measured print offsets into new X/Y calibration values for one face and writes them
    /// into the boxes; nothing is stored until Guardar.
    /// </summary>
    private void Corregir_Click(object sender, RoutedEventArgs e)
    {
        string[] vert = ["Quedaron bien (no mover)", "Quedaron más ABAJO de la raya", "Quedaron más ARRIBA de la raya"];
        string[] lat = ["Quedaron bien (no mover)", "Quedaron corridas a la DERECHA", "Quedaron corridas a la IZQUIERDA"];
        var resp = DialogoCampos.Pedir(this, "Corregir con lo que medí",
        [
            new Campo("cara", "¿Qué hoja imprimió?", "Frente", ["Frente", "Vuelto"]),
            new Campo("vert", "Arriba / abajo: ¿dónde quedaron las letras del renglón 1?", vert[0], vert),
            new Campo("mmv", "¿Cuántos milímetros? (la rayita más pequeña de la regla = 1 mm)", "0"),
            new Campo("lat", "De lado: ¿dónde empezó el texto?", lat[0], lat),
            new Campo("mml", "¿Cuántos milímetros?", "0"),
        ], "Ejemplo: si las letras quedaron 5 mm más abajo de la raya, elija «más ABAJO» y escriba 5. " +
           "El programa las subirá 5 mm (Y = -5). Después presione «Guardar cambios» e imprima otra vez la calibración.",
           "Aplicar corrección");
        if (resp is null) return;

        // Both answers are millimetres whatever the display unit, written with a comma or a dot.
        if (!double.TryParse(resp["mmv"].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mmv) ||
            !double.TryParse(resp["mml"].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mml))
        {
            MessageBox.Show(this, "Escriba los milímetros como número, por ejemplo 3 o 2,5.", Title);
            return;
        }
        // Signs are dropped because the direction comes only from the answers chosen in the lists.
        mmv = Math.Abs(mmv);
        mml = Math.Abs(mml);

        bool frente = resp["cara"] == "Frente";
        var tbY = frente ? FCy : VCy;
        var tbX = frente ? FCx : VCx;
        double y, x;
        // A calibration box that doesn't hold a number is reported, as Guardar does, instead of
        // crashing the window.
        try { y = NL(tbY); x = NL(tbX); }
        catch (FormatException ex) { MessageBox.Show(this, ex.Message, Title); return; }
        // La hoja salió desplazada: para corregir hay que moverla tanto como quedó corrida, en el sentido contrario.
        if (resp["vert"] == vert[1]) y -= mmv;        // quedó ABAJO → subir
        else if (resp["vert"] == vert[2]) y += mmv;   // quedó ARRIBA → bajar
        // Example: front X calibration at 1 mm and text starting 3 mm to the right gives x = 1 − 3
        // = −2 mm.
        if (resp["lat"] == lat[1]) x -= mml;          // quedó a la DERECHA → a la izquierda
        else if (resp["lat"] == lat[2]) x += mml;     // quedó a la IZQUIERDA → a la derecha

        // y and x come from NL in millimetres and L shows them in the current unit, so −3 mm
        // appears as −0.3 in centimetre mode.
        tbY.Text = L(y);
        tbX.Text = L(x);
        MessageBox.Show(this,
            $"Listo. Calibración del {(frente ? "FRENTE" : "VUELTO")}:\n\n" +
            $"   Y (arriba/abajo) = {L(y)} {Unidad}\n   X (de lado) = {L(x)} {Unidad}\n\n" +
            "Presione «Guardar cambios» y vuelva a imprimir la calibración para comprobar.", Title);
    }

    // ---- utilidades --------------------------------------------------------

    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);

    private double Factor => _cm ? 10 : 1;                 // milímetros por unidad de pantalla
    private string Unidad => _cm ? "cm" : "mm";

    /// <summary>Milímetros → unidad de pantalla, redondeado para no mostrar 12,699999.</summary>
    private string L(double mm) => F(Math.Round(mm / Factor, 4));

    /// <summary>Número de la unidad de pantalla → milímetros.</summary>
    private double NL(TextBox tb) => N(tb) * Factor;

    /// <summary>
    /// Builds a new array on each access, always in the same order, so CambiarUnidad can pair
    /// values read under one unit with the same boxes after switching. Renglones and TamFuente are
    /// left out because they have no unit.
    /// </summary>
    private TextBox[] Longitudes => [FSup, FIzq, FDer, FCx, FCy, VSup, VIzq, VDer, VCx, VCy, PAncho, PAlto,
        AltoRenglon, Elevacion, Entrelinea];

    private void CambiarUnidad(bool cm)
    {
        // This check also stops re-entry when the radio is set back after an error, since that
        // raises Checked for the unit already in _cm.
        if (cm == _cm) return;
        double[] mm;
        // Every value is read under the old Factor before _cm changes; reading afterwards would
        // convert wrongly, e.g. "25" entered as mm would be read as 25 cm.
        try { mm = Longitudes.Select(NL).ToArray(); }       // lee con la unidad actual y guarda a milímetros
        catch (FormatException ex)
        {
            MessageBox.Show(this, "Corrija primero este valor para poder cambiar de unidad:\n\n" + ex.Message, Title);
            (_cm ? RbCm : RbMm).IsChecked = true;
            return;
        }
        _cm = cm;
        var cajas = Longitudes;                             // las mismas cajas, mostradas ahora en la nueva unidad
        for (int i = 0; i < cajas.Length; i++)
            cajas[i].Text = L(mm[i]);
        ActualizarTextosUnidad();
        // A box whose text is the same in both units, such as 0, raises no TextChanged, so without
        // this loop its hint would keep the old unit suffix.
        foreach (var refrescar in _refrescosIndicadores)
        {
            refrescar();
        }
        Recalcular();
        GuardarUnidad(cm);
    }

    // Todo texto de la ventana que mencione mm (etiquetas, indicadores «↺ …», leyendas) cambia junto con los campos.
    private readonly List<(TextBlock Bloque, string Base)> _textosUnidad = [];
    /// <summary>
    /// The original text is stored so each conversion starts from the millimetre wording, and
    /// switching back and forth never compounds the replacements.
    /// </summary>
    private readonly List<(FrameworkElement Fe, string Base)> _tipsUnidad = [];
    private readonly List<Action> _refrescosIndicadores = [];

    // Todo texto de la ventana que mencione «mm» (etiquetas, leyendas, tooltips) cambia junto
    // con los campos: el original se guarda aquí y se reetiqueta en cada cambio de unidad.
    private void CapturarTextosConUnidad(DependencyObject nodo)
    {
        // LogicalTreeHelper can also return content that is not a DependencyObject, such as plain
        // strings, which OfType filters out.
        foreach (var hijo in LogicalTreeHelper.GetChildren(nodo).OfType<DependencyObject>())
        {
            // TxtUnidades is skipped because ActualizarTextosUnidad rewrites all of its text.
            if (hijo is TextBlock tb && tb != TxtUnidades && tb.Text.Contains("mm"))
                _textosUnidad.Add((tb, tb.Text));
            // Only tooltips that are plain strings are captured; a tooltip built from elements is
            // not.
            if (hijo is FrameworkElement fe && fe.ToolTip is string tip && (tip.Contains("mm") || tip.Contains("milímetros")))
                _tipsUnidad.Add((fe, tip));             // ToolTip de texto simple
            CapturarTextosConUnidad(hijo);               // recorre todo el árbol lógico
        }
    }

    private void ActualizarTextosUnidad()
    {
        // Each text is rebuilt from its millimetre original, so in millimetre mode the original
        // comes back unchanged.
        foreach (var (bloque, original) in _textosUnidad)
            bloque.Text = NombrarUnidad(original);
        foreach (var (elemento, originalTip) in _tipsUnidad)
            elemento.ToolTip = NombrarUnidad(originalTip);
        TxtUnidades.Text = (_cm ? "LAS MEDIDAS ESTÁN EN CENTÍMETROS (1 cm = 10 mm; use decimales: 5,4 cm = 54 mm). "
                                : "LAS MEDIDAS ESTÁN EN MILÍMETROS (10 mm = 1 cm). ") +
                            "«Superior» es la distancia del borde de arriba del papel al inicio del renglón 1. " +
                            "La calibración corrige el corrimiento propio de cada impresora (positivo = derecha / abajo).";
    }

    /// <summary>
    /// In centimetre mode "milímetros" and every "mm" are replaced with the centimetre words.
    /// </summary>
    private string NombrarUnidad(string t) => _cm ? t.Replace("milímetros", "centímetros").Replace("mm", "cm") : t;

    private static string ArchivoUnidad =>
        System.IO.Path.Combine(Protocolo.Core.Utilidades.RutasApp.CarpetaDatos, "unidad-medidas.txt");

    /// <summary>
    /// Centimetres are the default: with no file, with a read error, or with any content other than
    /// "mm", the result is true.
    /// </summary>
    private static bool LeerUnidadCm()
    {
        try { return !System.IO.File.Exists(ArchivoUnidad) || System.IO.File.ReadAllText(ArchivoUnidad).Trim() != "mm"; }
        catch { return true; }
    }

    /// <summary>
    /// Called only from CambiarUnidad; write errors are ignored and the window keeps the unit held
    /// in memory.
    /// </summary>
    private static void GuardarUnidad(bool cm)
    {
        try
        {
            // The data folder is created first because WriteAllText does not create missing
            // folders.
            System.IO.Directory.CreateDirectory(Protocolo.Core.Utilidades.RutasApp.CarpetaDatos);
            System.IO.File.WriteAllText(ArchivoUnidad, cm ? "cm" : "mm");
        }
        catch { /* la preferencia es accesoria */ }
    }

    /// <summary>
    /// Parses one box as a number in the invariant culture after turning a comma into a dot.
    /// </summary>
    private static double N(TextBox tb)
    {
        string t = tb.Text.Trim().Replace(',', '.');
        // An empty box counts as 0, not as an error, so blank margins and calibrations are
        // accepted.
        if (t.Length == 0) return 0;
        if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) return v;
        throw new FormatException($"\"{tb.Text}\" no es un número válido ({tb.ToolTip ?? tb.Name}).");
    }
}

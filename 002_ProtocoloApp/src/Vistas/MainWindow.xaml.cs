/*
 * Code-behind for the main window of the notarial protocol manager. It sets the shared
 * MainViewModel as DataContext and routes button clicks, shortcuts and menus to dialogs or to
 * view-model calls. At startup it loads data, shows licence notices and runs a pending backup, and
 * a one-minute timer then keeps checking for due backups. Every print path passes the same gates
 * in a fixed order: a deed with text, the Filólogo spelling check, then a start position. Only
 * then do PaginasParaImprimir, ImprimirAsync and EnviarAImpresora lay out, send, log and mark the
 * deed printed. The ribbon and popup menus follow the horizontal or vertical navigation mode,
 * which is reapplied whenever the theme service raises Cambiado.
 */
using Microsoft.Win32;
using Protocolo.App.Infraestructura;
using Protocolo.App.VistaModelos;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Protocolo.Core.Utilidades;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Protocolo.App.Vistas;

public partial class MainWindow : Window
{
    /// <summary>
    /// The single view model behind the window. It is set as DataContext in the constructor, so
    /// XAML bindings and this code-behind read and write the same Actual, Perfil, Estado and
    /// Modificada.
    /// </summary>
    private readonly MainViewModel _vm = new();
    /// <summary>
    /// Base window title. ActualizarBarraLicencia appends the trial days left or the licence holder
    /// to it.
    /// </summary>
    private const string TituloBase = "Nuevo Protocolo — Gestor de Protocolo Notarial";

    // Palabras que el usuario decidió no corregir durante esta sesión.
    private readonly HashSet<string> _omitidas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Re-entrance guard for BackupPendienteAsync. The one-minute timer can tick while a backup's
    /// progress window is still open, and the flag makes that second call return at once.
    /// </summary>
    private bool _haciendoBackup;
    /// <summary>
    /// Mirrors the navigation mode last applied by AplicarNavegacion. Every popup menu opened from
    /// code reads it to open to the right of its button in the side menu, or below it in the top
    /// menu.
    /// </summary>
    private bool _menuVertical;

    /// <summary>
    /// The setup order matters: named elements exist only after InitializeComponent, and the
    /// data-dependent work is deferred to Loaded.
    /// </summary>
    public MainWindow()
    {
        // Must run first: Editor, CmbEstado, CintaPanel and the other named elements used below
        // are created here.
        InitializeComponent();
        DataContext = _vm;
        // Applies the current navigation once now; the subscription on the next line repeats it
        // whenever the theme service reports a change.
        AplicarNavegacion();
        ServicioTema.Cambiado += AplicarNavegacion;
        // Removes the handler from the static event when the window closes, so a closed window is
        // not laid out again.
        Closed += (_, _) => ServicioTema.Cambiado -= AplicarNavegacion;
        // Fills the state combo with every value of the EstadoEscritura enum.
        CmbEstado.ItemsSource = Enum.GetValues<EstadoEscritura>();

        // Startup work waits for Loaded so message boxes and progress windows have a shown owner.
        // The deed data is loaded before the profile and licence bars read from it, and before the
        // pending-backup check, which may save the open deed.
        Loaded += async (_, _) =>
        {
            // Everything after this line relies on Perfil and the lists being filled by this call.
            await _vm.CargarAsync();
            ActualizarBarraPerfil();
            ActualizarBarraLicencia();
            AvisarVencimientoProximo();
            // The label differs from "Programado", so BackupPendienteAsync titles its progress
            // window as a pending backup and reports it that way.
            await BackupPendienteAsync("Al iniciar (pendiente)");

            // Backup programado: la propia aplicación revisa cada minuto si ya toca uno.
            var programador = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            // Each tick goes through the same guarded method. When nothing is due, HayPendiente
            // returns false and the tick does nothing.
            programador.Tick += async (_, _) => await BackupPendienteAsync("Programado");
            programador.Start();
        };

        // PreviewKeyDown tunnels from the window down, so Ctrl shortcuts are seen here before the
        // focused editor can treat the key as typing.
        PreviewKeyDown += Atajos;

        // Menú contextual del área de escritura: ortografía + funciones de texto.
        Editor.ContextMenu = new ContextMenu { FontSize = 13 };
        // The menu object is created once, but its items are not fixed: Editor_ContextMenuOpening
        // clears and refills it every time it opens.
        Editor.ContextMenuOpening += Editor_ContextMenuOpening;

        // Sets the spelling switches, the personal dictionary and the print button label from the
        // saved options. Funciones_Click and the dictionary actions call it again after changes.
        AplicarFunciones();

        // Plays the entrance animation when the window first appears.
        Loaded += (_, _) => Animaciones.Entrada(this);
        // Replays it after each theme change, queued at Loaded priority so it runs once the new
        // theme's layout has been applied.
        ServicioTema.Cambiado += () => Dispatcher.BeginInvoke(new Action(() => Animaciones.Entrada(this)),
            System.Windows.Threading.DispatcherPriority.Loaded);

        // El perfil se puede cambiar desde el menú del botón «Impresoras»:
        // la barra inferior lo refleja al instante.
        _vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(MainViewModel.Perfil)) ActualizarBarraPerfil(); };
        // AlCerrar may cancel the close to offer saving an unsaved deed.
        Closing += AlCerrar;
    }

    /// <summary>
    /// Rebuilt from the current profile. It is called at startup, on every Perfil change
    /// notification, and after calibration or printer management.
    /// </summary>
    private void ActualizarBarraPerfil()
    {
        var p = _vm.Perfil;
        // Example: a profile named "Epson" with no printer set, 30 lines of 8.50 mm shows "Epson ·
        // impresora predeterminada · 30 renglones de 8.5 mm". The 0.## format drops trailing
        // zeros.
        TxtPerfil.Text = $"{p.Nombre} · {(string.IsNullOrEmpty(p.Impresora) ? "impresora predeterminada" : p.Impresora)} · {p.RenglonesPorCara} renglones de {p.AltoRenglonMm:0.##} mm";
    }

    /// <summary>Barra inferior derecha: licencia y su vencimiento, siempre visible.</summary>
    private void ActualizarBarraLicencia()
    {
        // Resumen feeds the status-bar text, while the title below is chosen from Actual.
        var s = Servicios.Licencias;
        TxtLicencia.Text = s.Resumen();
        var lic = s.Actual;
        // Three cases. With no licence the title is the base text. A trial adds "Prueba gratis"
        // with its remaining days. Any other licence adds the holder's name, unless it is blank.
        Title = lic == null ? TituloBase
            : lic.EsPrueba ? $"{TituloBase} — Prueba gratis ({lic.DiasRestantes(s.Hoy)} días)"
            : string.IsNullOrWhiteSpace(lic.Cliente) ? TituloBase : TituloBase + " — " + lic.Cliente;
    }

    /// <summary>Aviso al abrir si la licencia está por vencer, para que no la pierda de vista.</summary>
    private void AvisarVencimientoProximo()
    {
        // Only the licence service's state is read here; nothing is changed.
        var s = Servicios.Licencias;
        var lic = s.Actual;
        // The welcome text is shown only on the first opening of a new trial. The return after it
        // means the expiry warning is not also shown on that same start.
        if (s.PruebaRecienIniciada && lic != null)
        {
            // Primera apertura del período de prueba.
            string saludo = $"¡Bienvenido a Nuevo Protocolo!\n\n";
            // Shows the trial length and end date, plus where to see the remaining time.
            Avisar(saludo + $"Tiene {lic.Dias} días de prueba gratis, hasta el {lic.Vence:dd/MM/yyyy}.\n" +
                   "Puede ver el tiempo restante en cualquier momento con el botón «Licencia».\n\n" +
                   "Para contratar su suscripción:\n" +
                   "Servicios Notariales Ficticios Ltda.\nIng. Mario Ficticio\n" +
                   "Tel. / WhatsApp: (+506) 5555-0100\ninfo@proveedor.example\nwww.proveedor.example",
                MessageBoxImage.Information);
            // Ends here so a fresh trial never gets both messages at once.
            return;
        }
        // Null when there is no licence or when DiasRestantes yields none. Together with the next
        // line, the warning appears only when seven or fewer days remain.
        var dias = lic?.DiasRestantes(s.Hoy);
        // Example: 10 days left returns silently; 7 continues to the warning.
        if (dias is null or > 7) return;
        // The null-forgiving use of lic holds here: a non-null day count can only come from a
        // non-null licence.
        string que = lic!.EsPrueba ? $"Su período de prueba gratis termina el {lic.Vence:dd/MM/yyyy}"
                                   : $"Su licencia ({lic.NombrePlan}) vence el {lic.Vence:dd/MM/yyyy}";
        // Examples: 0 days gives " (hoy)."; 1 gives " — quedan 1 día."; 3 gives " — quedan 3
        // días.".
        string detalle = dias == 0 ? " (hoy)." : $" — quedan {dias} día{(dias == 1 ? "" : "s")}.";
        // A trial licence gets the trial wording; any other shows its plan name. Both are shown as
        // a warning.
        Avisar(que + detalle + "\n\nPara renovar:\nServicios Notariales Ficticios Ltda.\nIng. Mario Ficticio\nTel. / WhatsApp: (+506) 5555-0100\ninfo@proveedor.example\nwww.proveedor.example",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// The dialog does both backup and restore; only a restore needs further action here.
    /// </summary>
    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        // The main window is passed as owner so the dialog stays on top of it while shown modally.
        var win = new BackupWindow(this);
        win.ShowDialog();
        // A plain backup, or simply closing the dialog, leaves the running app as it is.
        if (!win.Restaurado) return;

        // La base de datos se reemplazó: la aplicación se reinicia para cargar la
        // copia restaurada; si no lo hiciera, seguiría usando la base ya borrada.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        // Clearing the flag before shutting down makes AlCerrar return right after stopping the
        // reader, so no save prompt appears while the app restarts.
        _vm.Modificada = false;
        // Shutdown closes every window, which raises Closing and runs AlCerrar with the flag
        // already cleared.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Si hay un backup automático pendiente, lo crea mostrando una ventana de progreso.
    /// Programado no significa despertar la máquina: el equipo debe estar encendido a
    /// esa hora; si no, corre al iniciar.
    /// </summary>
    private async Task BackupPendienteAsync(string tipo)
    {
        // HayPendiente also outputs the scheduled time, which is quoted in the status message. The
        // guard also skips the call while another backup is running.
        if (_haciendoBackup || !ServicioBackup.HayPendiente(out var programado)) return;
        // Set before the first await, so a timer tick during the save or the backup sees it and
        // returns.
        _haciendoBackup = true;
        try
        {
            // The save runs only when there is an open deed with unsaved edits.
            if (_vm.Modificada && _vm.Actual != null) await _vm.GuardarAsync(); // nada queda fuera del backup
            // The progress window runs the creation delegate, handing it the progress reporter p.
            // The result r carries Exito, Fecha and Detalle. The title depends only on whether
            // tipo is "Programado".
            var r = await BackupProgresoWindow.MostrarMientrasAsync(this,
                tipo == "Programado" ? "Creando backup programado" : "Creando backup pendiente",
                DateTime.Now, p => ServicioBackup.CrearAsync(tipo, p));
            // Example on success: "Backup programado creado (…; programado para …)", both times in
            // Fecha12's format. On failure the status carries r.Detalle instead.
            _vm.Estado = r.Exito
                ? $"Backup {tipo.ToLowerInvariant()} creado ({ServicioBackup.Fecha12(r.Fecha)}; programado para {ServicioBackup.Fecha12(programado)})."
                : "No se pudo crear el backup automático: " + r.Detalle;
        }
        finally { _haciendoBackup = false; }
    }

    private void Auditoria_Click(object sender, RoutedEventArgs e)
    {
        // When the licence window opens the audit, it passes itself as sender so it becomes the
        // owner. From the main button the sender is a Button, not a Window, so the owner falls
        // back to this window.
        var owner = sender as Window ?? this;
        // The profile list is handed over as an async delegate rather than loaded here. The audit
        // also gets the licence text and whether the licence is currently Vigente.
        new AuditoriaWindow(owner,
            async () => await Servicios.Datos.PerfilesAsync(),
            TextoLicencia(),
            Servicios.Licencias.Estado == EstadoLicencia.Vigente).ShowDialog();
    }

    /// <summary>
    /// After the dialog closes, the title and status bar are refreshed in case the licence changed.
    /// </summary>
    private void Licencia_Click(object sender, RoutedEventArgs e)
    {
        // The licence service itself is passed in, so any activation done in the dialog is read
        // back here afterwards.
        var win = new LicenciaWindow(Servicios.Licencias, this);
        // Lets the licence window open the audit with itself as owner, through Auditoria_Click's
        // sender check.
        win.AbrirAuditoria = () => Auditoria_Click(win, new RoutedEventArgs());
        win.ShowDialog();
        // Refreshes the title and the licence bar after the dialog, whatever happened in it.
        ActualizarBarraLicencia();
    }

    /// <summary>Aviso breve; siempre devuelve false para usarse como cortacircuito:
    /// if (sinEscritura) return Avisar(…);</summary>
    private bool Avisar(string mensaje, MessageBoxImage icono = MessageBoxImage.Information)
    {
        // Shown modally with this window as owner; the call blocks until the user presses OK.
        MessageBox.Show(this, mensaje, "Nuevo Protocolo", MessageBoxButton.OK, icono);
        // The constant false lets callers write return Avisar(...) from bool gates, as
        // HayEscrituraConTexto and ProcesoEntrelineadoAsync do.
        return false;
    }

    /// <summary>
    /// Only an explicit Yes counts as consent; No means false.
    /// </summary>
    private bool Confirmar(string mensaje, string titulo) =>
        MessageBox.Show(this, mensaje, titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>La escritura con texto, o false (con aviso) — puerta de toda impresión y exportación.</summary>
    private bool HayEscrituraConTexto()
    {
        // Each failing case shows its message and yields false through Avisar, so callers just
        // return.
        if (_vm.Actual == null) return Avisar("No hay una escritura abierta.");
        // Text made only of spaces or line breaks counts as empty and is rejected the same way as
        // null or "".
        return !string.IsNullOrWhiteSpace(_vm.Actual.Texto) || Avisar("La escritura no tiene texto.");
    }

    /// <summary>Refresca la maqueta con el texto actual y devuelve sus páginas; null si no hay texto o el modelo no se pudo armar (el aviso ya quedó dado).</summary>
    private IReadOnlyList<PaginaProtocolo>? PaginasParaImprimir()
    {
        // Text and deed are checked first, so a null here always comes with a message already
        // shown.
        if (!HayEscrituraConTexto()) return null;
        // Recomputes the layout from the editor's current text, so any Filólogo corrections or
        // start-position changes made just before are printed.
        _vm.ActualizarVistaPrevia();
        // When the engine builds no result, Resumen holds the explanation and is shown as a
        // warning instead of printing.
        if (_vm.Resultado is null) { Avisar(_vm.Resumen, MessageBoxImage.Warning); return null; }
        return _vm.Resultado.Paginas;
    }

    /// <summary>
    /// Bindings that set NotifyOnSourceUpdated raise this whenever a metadata field writes back to
    /// the deed. Flagging the change makes the close prompt and the backup save include it.
    /// </summary>
    private void Metadatos_SourceUpdated(object sender, DataTransferEventArgs e)
    {
        _vm.Modificada = true;
    }

    /// <summary>Inserta texto (fecha, letras, corchete…) en el cursor del editor y deja el foco ahí.</summary>
    private void InsertarEnEditor(string texto)
    {
        // Focus goes first so the change and the caret land in the visible editor, even when
        // called from a button or dialog.
        Editor.Focus();
        // Replaces any current selection, or inserts at the caret when nothing is selected.
        Editor.SelectedText = texto;
        // Moves the caret just past the inserted text. Example: caret at 10 and "doce" inserted
        // leaves the caret at 14.
        Editor.CaretIndex = Editor.SelectionStart + texto.Length;
        // Collapses the selection so further typing continues after the text instead of replacing
        // it.
        Editor.SelectionLength = 0;
    }

    // ── Atajos ──────────────────────────────────────────────
    private async void Atajos(object sender, KeyEventArgs e)
    {
        // Exact comparison: Ctrl+Shift+S or Ctrl+Alt+N do not match, because Modifiers must be
        // Control alone.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Handled is set before any await: once the handler yields, the routed event has already
        // moved on, and a late flag would let the editor also process the key.
        switch (e.Key)
        {
            // Ctrl+N creates a deed and puts the cursor in the editor, like the "new" button.
            case Key.N: e.Handled = true; await _vm.NuevaAsync(); Editor.Focus(); break;
            // Ctrl+S saves the open deed through the view model.
            case Key.S: e.Handled = true; await _vm.GuardarAsync(); break;
            // Ctrl+E reuses the button handler, so the shortcut runs the full entrelineado process
            // with its result message.
            case Key.E: e.Handled = true; Enviar_Click(this, new RoutedEventArgs()); break;
            case Key.P: e.Handled = true; ImprimirTodo_Click(this, new RoutedEventArgs()); break;
        }
    }

    // ── Cierre ──────────────────────────────────────────────
    private async void AlCerrar(object? sender, CancelEventArgs e)
    {
        // Runs before the checks below, so the voice stops even when nothing needs saving.
        Servicios.Lector.Detener(); // si está leyendo, cerrar apaga la voz al instante
        // Unmodified or with no deed open, the close goes ahead without a prompt.
        if (!_vm.Modificada || _vm.Actual == null) return;
        var res = MessageBox.Show(this, "¿Guardar los cambios de la escritura antes de salir?",
            "Nuevo Protocolo", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel keeps the window open and the edits in memory. No falls through, and the window
        // closes without saving.
        if (res == MessageBoxResult.Cancel) e.Cancel = true;
        else if (res == MessageBoxResult.Yes)
        {
            // Must be set before the await, because the Closing event completes as soon as the
            // handler yields.
            e.Cancel = true;
            await _vm.GuardarAsync();
            // Cleared so the Close() below passes through AlCerrar without asking again.
            _vm.Modificada = false;
            // Second close attempt; it now reaches the early return in AlCerrar.
            Close();
        }
    }

    // ── Navegación del menú (PC / Mac) ──────────────────────
    /// <summary>
    /// Reacomoda la ventana según la navegación: la vertical lleva un menú lateral fijo
    /// con todos los botones apilados; la horizontal, un menú superior.
    /// </summary>
    private void AplicarNavegacion()
    {
        // Read from the theme service each time, so a change made in the themes window applies
        // immediately through the Cambiado event.
        bool vertical = ServicioTema.NavegacionActual == Navegacion.Vertical;
        _menuVertical = vertical;
        // The vertical layout uses a fixed 250-pixel side column; the horizontal one collapses it
        // to zero width.
        ColMenu.Width = vertical ? new GridLength(250) : new GridLength(0);
        // Vertical: the ribbon fills column 0 across both rows. Horizontal: it fills row 0 across
        // both columns.
        Grid.SetRow(CintaHost, 0); Grid.SetRowSpan(CintaHost, vertical ? 2 : 1); Grid.SetColumnSpan(CintaHost, vertical ? 1 : 2);
        // The body takes the rest: column 1 across both rows when vertical, or row 1 across both
        // columns when horizontal.
        Grid.SetRow(Cuerpo, vertical ? 0 : 1); Grid.SetRowSpan(Cuerpo, vertical ? 2 : 1); Grid.SetColumn(Cuerpo, vertical ? 1 : 0); Grid.SetColumnSpan(Cuerpo, vertical ? 1 : 2);
        // Re-binds the border thickness to the theme resource on every call, so a swap done for a
        // previous vertical layout does not stay once the mode returns to horizontal.
        CintaBorde.SetResourceReference(Border.BorderThicknessProperty, "TemaCintaGrosor");
        if (vertical)
        {
            CintaHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A theme whose ribbon has only a bottom rule, Thickness(0,0,0,1), gets a right rule
            // (0,0,1,0) instead, so the line separates the side menu from the body. Any other
            // thickness is kept.
            if (CintaBorde.BorderThickness == new Thickness(0, 0, 0, 1)) CintaBorde.BorderThickness = new Thickness(0, 0, 1, 0);
        }
        else CintaHost.SetResourceReference(HorizontalAlignmentProperty, "TemaCintaAlineacion");
        // Only one scroll direction is active: sideways for the top bar, downward for the side
        // menu.
        CintaScroll.HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        CintaScroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // Stacks the button groups top to bottom in the side menu, or left to right in the top
        // bar.
        CintaPanel.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        CintaPanel.Margin = vertical ? new Thickness(8, 10, 8, 10) : new Thickness(8, 6, 8, 4);
        // Walks a copied list of the direct children of the ribbon panel.
        var elementos = CintaPanel.Children.OfType<UIElement>().ToList();
        // Both styles are looked up by key; FindResource throws if either key is missing from the
        // resources.
        var estiloHorizontal = (Style)FindResource("BotonMac");
        // The vertical counterpart used when a button is moved into the side menu.
        var estiloVertical = (Style)FindResource("BotonLateral");
        foreach (var el in elementos)
        {
            // separadores verticales ⇄ horizontales
            if (el is Border sep)
            {
                // Vertical: a NaN width stretches the separator into a 1-pixel horizontal line.
                // Horizontal: the local values are cleared so the XAML style's vertical bar
                // applies again.
                if (vertical) { sep.Width = double.NaN; sep.Height = 1; sep.Margin = new Thickness(10, 8, 10, 4); }
                else { sep.ClearValue(WidthProperty); sep.ClearValue(HeightProperty); sep.ClearValue(MarginProperty); }
                // Separators have no buttons, so the rest of the loop is skipped.
                continue;
            }
            // Only StackPanel groups are rearranged; other elements keep their place and style.
            if (el is not StackPanel grupo) continue;
            // cabeceras: arriba del grupo en la ventana vertical, debajo en la horizontal
            if (grupo.Children.OfType<TextBlock>().FirstOrDefault() is { } tit)
            {
                // The first TextBlock is taken as the group header. It is removed and re-inserted
                // at the start or the end, which moves it above or below the group's buttons.
                grupo.Children.Remove(tit);
                // In the side menu the header also gets a left alignment and an indent; in the top
                // bar those local values are cleared.
                if (vertical) { grupo.Children.Insert(0, tit); tit.HorizontalAlignment = HorizontalAlignment.Left; tit.Margin = new Thickness(12, 6, 0, 4); }
                else { grupo.Children.Add(tit); tit.ClearValue(HorizontalAlignmentProperty); tit.ClearValue(MarginProperty); }
            }
            // filas de botones: en vertical, columna apilable
            foreach (var fila in grupo.Children.OfType<StackPanel>())
                fila.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            // Only buttons currently using one of the two menu styles are swapped. Buttons with
            // any other style keep it.
            foreach (var b in Botones(grupo))
                if (b.Style == estiloHorizontal || b.Style == estiloVertical)
                    b.Style = vertical ? estiloVertical : estiloHorizontal;
        }
    }

    /// <summary>Todos los botones que cuelgan de un panel (un grupo del menú).</summary>
    private static IEnumerable<Button> Botones(Panel panel)
    {
        // Depth-first walk over a panel's children: buttons are yielded in child order, nested
        // panels are searched, and other elements are skipped.
        foreach (var hijo in panel.Children)
            if (hijo is Button b) yield return b;
            else if (hijo is Panel sub)
                foreach (var d in Botones(sub)) yield return d;
    }

    /// <summary>
    /// Same effect as Ctrl+N: a new deed, with the cursor placed in the editor.
    /// </summary>
    private async void Nueva_Click(object sender, RoutedEventArgs e)
    {
        // The view model creates the deed.
        await _vm.NuevaAsync();
        // Puts the cursor in the editor so typing can start right away.
        Editor.Focus();
    }

    /// <summary>Elimina la escritura del botón de la lista, previa confirmación.</summary>
    private async void EliminarEscritura_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled so it does not continue bubbling to the list item that
        // hosts the button.
        e.Handled = true;
        // The deed comes from the data context of the list row the button sits in; any other
        // context ends the handler.
        var esc = (sender as FrameworkElement)?.DataContext as Escritura;
        if (esc == null) return;
        // The confirmation dialog receives the deed itself.
        var win = new EliminarEscrituraWindow(this, esc);
        // Only an explicit OK (true) deletes; cancel or closing the dialog yields false or null.
        if (win.ShowDialog() != true) return;
        // Deletion is done by the view model.
        await _vm.EliminarEscrituraAsync(esc);
    }

    /// <summary>Clic en una etiqueta de las escrituras: filtra la lista; otro clic lo suelta.</summary>
    private async void FiltroEtiqueta_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked chip's data context must be a FiltroEtiqueta; clicks elsewhere are ignored.
        if ((sender as FrameworkElement)?.DataContext is not FiltroEtiqueta f) return;
        // The view model toggles the filter, so a second click on the same label releases it.
        await _vm.AlternarFiltroAsync(f);
    }

    /// <summary>Suelta todos los filtros de la lista.</summary>
    private async void QuitarFiltros_Click(object sender, MouseButtonEventArgs e)
    {
        // Clears every active label filter through the view model.
        await _vm.QuitarFiltrosAsync();
    }

    /// <summary>
    /// Menú contextual de cada escritura: sus etiquetas y la eliminación. Se arma al
    /// momento de abrirse, con las etiquetas que ya existen en el libro y las de la
    /// escritura clicada.
    /// </summary>
    private void Escritura_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Needs both a deed as data context and a menu already declared in XAML; otherwise the
        // default opening goes ahead untouched.
        if (sender is not FrameworkElement fe || fe.DataContext is not Escritura esc) return;
        if (fe.ContextMenu is not { } menu) return;
        // Cleared and rebuilt on every opening, so labels added or removed since the last time are
        // reflected.
        menu.Items.Clear();
        menu.FontSize = 13;

        // Disabled header showing the deed number; it cannot be clicked.
        menu.Items.Add(new MenuItem
        {
            Header = $"ETIQUETAS · ESCRITURA N.° {esc.Numero}",
            IsEnabled = false, FontSize = 11, FontWeight = FontWeights.SemiBold
        });
        // The deed's stored label string is split into a list, used below for the check marks and
        // for "remove all".
        var actuales = EtiquetasUtil.Separar(esc.Etiquetas);
        // Lists every label known in the book, not only this deed's. A label is checked when the
        // deed has it, compared case-insensitively.
        foreach (var etq in _vm.TodasEtiquetas)
        {
            // Only the first colour of the pair is used; BrushConverter parses it into the dot
            // brush.
            var (color, _) = EtiquetasUtil.Colores(etq);
            bool tiene = actuales.Contains(etq, StringComparer.OrdinalIgnoreCase);
            var it = new MenuItem
            {
                Header = etq,
                IsCheckable = true,
                IsChecked = tiene,
                StaysOpenOnClick = false,
                Icon = new System.Windows.Shapes.Ellipse
                {
                    Width = 10, Height = 10,
                    Fill = (Brush)new BrushConverter().ConvertFromString(color)!
                }
            };
            string nombre = etq;
            // The tiene captured at opening decides the action: a checked label is removed and an
            // unchecked one is added. Because the menu is rebuilt on each opening, that value
            // matches the deed at the moment of the click.
            it.Click += async (_, _) =>
            {
                if (tiene) await _vm.CambiarEtiquetasAsync(esc, [], [nombre]);
                else await _vm.CambiarEtiquetasAsync(esc, [nombre], []);
            };
            menu.Items.Add(it);
        }
        menu.Items.Add(new Separator());
        // Opens a prompt where several comma-separated labels can be typed at once.
        var nueva = new MenuItem { Header = "＋ Nueva etiqueta…" };
        nueva.Click += async (_, _) =>
        {
            // The hint gives example labels and explains that a label filters the list when
            // clicked.
            var campos = DialogoCampos.Pedir(this, $"Etiquetas para la escritura N.° {esc.Numero}",
            [
                new Campo("n", "Nombre de la etiqueta (puede escribir varias separadas por coma)", "")
            ], "Ejemplos: Compraventa, Hipoteca, Banco Nacional, Juan Pérez. Luego podrá filtrar la lista con un clic en la etiqueta.", "Agregar");
            // Null means the prompt was cancelled.
            if (campos == null) return;
            // The typed text goes through the same splitter as stored labels. An entry that yields
            // no names changes nothing.
            var nombres = EtiquetasUtil.Separar(campos["n"]);
            if (nombres.Count > 0) await _vm.CambiarEtiquetasAsync(esc, nombres, []);
        };
        menu.Items.Add(nueva);
        // Offered only when the deed has labels. It removes exactly the list read when the menu
        // opened.
        if (actuales.Count > 0)
        {
            var quitar = new MenuItem { Header = "Quitar todas las etiquetas" };
            quitar.Click += async (_, _) => await _vm.CambiarEtiquetasAsync(esc, [], actuales);
            menu.Items.Add(quitar);
        }

        menu.Items.Add(new Separator());
        // Same confirmation and deletion path as the row's delete button.
        var eliminar = new MenuItem { Header = "Eliminar escritura…", Foreground = Brushes.Firebrick };
        eliminar.Click += async (_, _) =>
        {
            var win = new EliminarEscrituraWindow(this, esc);
            if (win.ShowDialog() != true) return;
            await _vm.EliminarEscrituraAsync(esc);
        };
        menu.Items.Add(eliminar);
    }

    /// <summary>
    /// Menú de archivo (nueva, abrir, guardar, guardar copia, backup). Se abre debajo
    /// del botón en la navegación horizontal y a su derecha en la vertical.
    /// </summary>
    private void MenuArchivo_Click(object sender, RoutedEventArgs e)
    {
        // The file menu is declared on the button in XAML but opened here on a normal left click,
        // placed according to the current navigation mode.
        if (sender is not Button b || b.ContextMenu is not { } menu) return;
        menu.PlacementTarget = b;
        menu.Placement = _menuVertical ? System.Windows.Controls.Primitives.PlacementMode.Right
                                       : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Opening it from code is needed because a ContextMenu normally opens only on right click.
        menu.IsOpen = true;
    }

    private async void Abrir_Click(object sender, RoutedEventArgs e)
    {
        // Accepts .docx and .txt; the first filter entry shows both.
        var dlg = new OpenFileDialog
        {
            Title = "Abrir escritura",
            Filter = "Documentos (*.docx;*.txt)|*.docx;*.txt|Word (*.docx)|*.docx|Texto (*.txt)|*.txt"
        };
        // Cancelling the file dialog does nothing.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Any read failure jumps to the catch, and its message is shown as a warning.
            var texto = Documentos.Leer(dlg.FileName);
            // A new deed is created when none is open or when the open one already has text. Only
            // an open deed with empty text is filled in place.
            if (_vm.Actual == null || !string.IsNullOrWhiteSpace(_vm.Actual.Texto))
            {
                // Si la escritura actual está vacía se reemplaza; si no, se crea una nueva.
                await _vm.NuevaAsync(texto);
                if (_vm.Actual != null)
                {
                    // The act name is taken from the file name without extension; for example
                    // "Compraventa.docx" gives "Compraventa". RefrescarActual follows so the view
                    // model picks the change up.
                    _vm.Actual.Acto = Path.GetFileNameWithoutExtension(dlg.FileName);
                    _vm.RefrescarActual();
                }
            }
            else
            {
                // Goes through the view model's Texto property rather than the deed object
                // directly.
                _vm.Texto = texto;
            }
            // Without a book nothing was imported, and NuevaAsync's message stays.
            if (_vm.Actual != null) _vm.Estado = "Importado: " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { Avisar(ex.Message, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Same as Ctrl+S.
    /// </summary>
    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // Saving is done entirely by the view model.
        await _vm.GuardarAsync();
    }

    /// <summary>
    /// Exports a copy of the text to a file without changing the stored deed.
    /// </summary>
    private void GuardarCopia_Click(object sender, RoutedEventArgs e)
    {
        // Needs an open deed; the warning ends the handler.
        if (_vm.Actual == null) { Avisar("No hay una escritura abierta."); return; }
        // The default name is built from the deed's number and act.
        var dlg = new SaveFileDialog
        {
            Filter = "Word (*.docx)|*.docx|Texto (*.txt)|*.txt",
            FileName = $"Escritura {_vm.Actual.Numero} - {_vm.Actual.Acto}".Trim(' ', '-')
        };
        if (dlg.ShowDialog(this) != true) return;
        // The file is written with the deed's saved text property.
        Documentos.Guardar(dlg.FileName, _vm.Actual.Texto);
        // The status bar shows the full path of the copy.
        _vm.Estado = "Copia guardada en " + dlg.FileName;
    }

    /// <summary>
    /// Shared by the button and Ctrl+E. The result message is shown here; the pre-print path
    /// suppresses it.
    /// </summary>
    private async void Enviar_Click(object sender, RoutedEventArgs e)
        => await ProcesoEntrelineadoAsync(mostrarResultado: true);

    /// <summary>
    /// «Proceso de entrelineado»: elige dónde empieza la escritura (cara, folio y renglón)
    /// y su fuente, con la vista previa al día; si se cancela, todo vuelve como estaba.
    /// </summary>
    private async Task<bool> ProcesoEntrelineadoAsync(bool mostrarResultado)
    {
        // Returns false after a message when there is no deed or no text.
        if (!HayEscrituraConTexto()) return false;
        // A book is required because the start position and the folio numbering belong to a book.
        if (_vm.LibroActual == null)
            return Avisar("Primero cree o elija un libro de protocolo (botón «Libros»).");
        // The data service proposes a start from the book, the lines per face and the current
        // deed's id. The dialog shows it as the suggested position.
        var sugerida = await Servicios.Datos.SiguientePosicionAsync(_vm.LibroActual.Id, _vm.Perfil.RenglonesPorCara, _vm.Actual!.Id);
        var win = new EnviarProtocoloWindow(this, _vm.Inicio, sugerida, _vm.Fuente, _vm.TextoCorrido, _vm.Perfil.RenglonesPorCara);
        var esc = _vm.Actual;
        // Snapshot of everything the dialog can change live, restored below if it is cancelled.
        var inicioAntes = _vm.Inicio;
        string fuenteAntes = esc.FuenteNombre;
        double tamanoAntes = esc.FuenteTamanoPt;
        bool corridoAntes = _vm.TextoCorrido;
        // Called by the dialog on each change. It writes the values to the view model and the
        // deed, refreshes the preview behind the dialog and returns the summary text for the
        // dialog to show.
        win.AlCambiar = (inicio, fuente, corrido) =>
        {
            _vm.Inicio = inicio;
            esc.FuenteNombre = fuente.Nombre;
            esc.FuenteTamanoPt = fuente.TamanoPt;
            _vm.TextoCorrido = corrido;
            _vm.ActualizarVistaPrevia();
            return _vm.Resumen;
        };
        // Manual placement just below the ribbon, 40 px right and 150 px down.
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        // When maximized, Left and Top report the restored bounds rather than the screen position,
        // so the work area's corner is used instead.
        win.Left = (WindowState == WindowState.Maximized ? area.Left : Left) + 40;
        win.Top = (WindowState == WindowState.Maximized ? area.Top : Top) + 150;
        // Cancel or close undoes every live change and rebuilds the preview, so the deed looks as
        // it did before.
        if (win.ShowDialog() != true)
        {
            _vm.Inicio = inicioAntes;
            esc.FuenteNombre = fuenteAntes;
            esc.FuenteTamanoPt = tamanoAntes;
            _vm.TextoCorrido = corridoAntes;
            _vm.ActualizarVistaPrevia();
            return false;
        }
        // The accepted start, font and flow mode are committed through the view model.
        await _vm.EnviarAProtocoloAsync(win.Inicio, win.Fuente, win.Corrido);
        _vm.RefrescarActual();
        var r = _vm.Resultado;
        // No layout result means nothing can be reported, and the caller gets false.
        if (r == null) return false;
        // Example report: 5 faces on 3 sheets, with the start, end and next free position as
        // formatted by the result.
        if (mostrarResultado)
            Avisar("Su escritura ha sido procesada con éxito.\n\n" +
                   $"Necesitará {r.HojasUtilizadas} hoja(s) de protocolo ({r.CarasUtilizadas} cara(s)).\n" +
                   $"Empieza: {r.Inicio}\nTermina: {r.Fin}\n\nLa siguiente escritura puede empezar en: {r.Siguiente}");
        // True tells the print gate to continue.
        return true;
    }

    /// <summary>
    /// Si la escritura no tiene posición de inicio en el protocolo, abre el Proceso de
    /// entrelineado antes de imprimir; solo sigue si se acepta.
    /// </summary>
    private async Task<bool> AsegurarProcesoEntrelineadoAsync()
    {
        // Same text gate as printing. The deed is known to be non-null after it.
        if (!HayEscrituraConTexto()) return false;
        var esc = _vm.Actual!;
        // All three start fields must be set; any missing one triggers the process.
        if (esc.FolioInicio != null && esc.CaraInicio != null && esc.RenglonInicio != null) return true;
        // Explains why the dialog is about to open before printing can continue.
        Avisar("Antes de imprimir hay que indicar DÓNDE empieza la escritura en la hoja de protocolo " +
               "(cara, folio y renglón).\n\nSe abrirá el «Proceso de entrelineado». " +
               "Al aceptarlo, la impresión continúa.", MessageBoxImage.Information);
        // No result message here, so the user goes straight on to printing after accepting.
        if (await ProcesoEntrelineadoAsync(mostrarResultado: false)) return true;
        // Reached when the dialog was cancelled or no layout came out.
        _vm.Estado = "Impresión cancelada: falta el Proceso de entrelineado.";
        return false;
    }

    /// <summary>Ventana «Estructura del protocolo»: ver/editar la numeración de las escrituras.</summary>
    private async void Estructura_Click(object sender, RoutedEventArgs e)
    {
        // The structure belongs to a book, so one must be selected.
        if (_vm.LibroActual == null) { Avisar("Seleccione un libro de protocolo (tomo).", MessageBoxImage.Information); return; }
        if (_vm.Modificada) await _vm.GuardarAsync(); // que la estructura lea lo escrito
        // Kept so the same book is reselected when the lists are reloaded.
        var libroId = _vm.LibroActual.Id;
        // All books are passed so the window can show them.
        var libros = await Servicios.Datos.LibrosAsync();

        // La escritura en uso SIEMPRE se guarda por su vía normal (su texto seguía
        // editándose antes de confirmar la estructura).
        var win = new EstructuraProtocoloWindow(this, libros, libroId, _vm.Actual?.Id, _vm.Perfil.RenglonesPorCara,
            async x =>
            {
                // Called for each deed the window saves. For the deed open in the editor, the
                // structure fields are copied into the open instance and saved through the view
                // model. Any other deed is saved straight to the data service.
                var abierta = _vm.Actual;
                if (abierta != null && abierta.Id == x.Id) { EstructuraProtocoloWindow.CopiarEstructura(x, abierta); await _vm.GuardarAsync(); _vm.RefrescarActual(); }
                else await Servicios.Datos.GuardarAsync(x);
            });
        // The window makes its changes while open; afterwards only its HuboCambios flag is read.
        win.ShowDialog();
        // Without changes nothing is reloaded.
        if (!win.HuboCambios) return;
        // Reloads the books keeping the same book selected, so the list shows the new numbering.
        await _vm.RecargarLibrosAsync(libroId);
        _vm.RefrescarActual();
        _vm.Estado = "Estructura del protocolo actualizada.";
    }

    /// <summary>«Funciones»: verificador de ortografía y tildes del editor.</summary>
    private async void Funciones_Click(object sender, RoutedEventArgs e)
    {
        // The options dialog edits Funciones.Actual, which is read again below.
        var ventana = new FuncionesWindow(this);
        // Remembered so the entrance animation plays only when animations were just switched on,
        // not every time the dialog closes.
        bool animacionesAntes = Funciones.Actual.Animaciones;
        ventana.ShowDialog();
        // Applies whatever changed in the dialog to the editor and the print button.
        AplicarFunciones();
        // Replays the entrance only when animations went from off to on.
        if (!animacionesAntes && Funciones.Actual.Animaciones) Animaciones.Entrada(this);
        var o = Funciones.Actual;
        // Example: "Funciones: ortografía activada · tildes desactivada · Filólogo ACTIVADO." The
        // Filólogo state is in capitals only when it is on.
        _vm.Estado = $"Funciones: ortografía {(o.Ortografia ? "activada" : "desactivada")} · tildes {(o.Tildes ? "activada" : "desactivada")} · " +
                     $"Filólogo {(o.Filologo ? "ACTIVADO" : "desactivado")}.";
        // When the dialog asks for an immediate check, a review-only run follows, provided a deed
        // with text is open.
        if (ventana.RevisarAhora)
        {
            if (!HayEscrituraConTexto()) return;
            // soloRevisar means the check never blocks or stops printing.
            await FilologoAsync(soloRevisar: true);
        }
    }

    /// <summary>Aplica el diccionario personal y los interruptores de ortografía y tildes al editor.</summary>
    private void AplicarFunciones()
    {
        // Reads the current option flags once for the whole method.
        var o = Funciones.Actual;
        try
        {
            // A failure anywhere in the dictionary step is logged; the spelling switch below is
            // still applied.
            var dic = SpellCheck.GetCustomDictionaries(Editor);
            var uriDic = Funciones.UriDiccionario;
            // Removing first keeps a single entry for the personal dictionary. It is re-added only
            // while spelling is on, and callers that add a word run this again so the file is
            // registered anew.
            dic.Remove(uriDic);
            if (o.Ortografia) dic.Add(uriDic);
        }
        catch (Exception ex) { Bitacora.Error("Diccionario personal", ex); }
        // The editor's spell check follows the Ortografia option.
        SpellCheck.SetIsEnabled(Editor, o.Ortografia);

        // The ▾ marks that the button opens a menu (printer or PDF) while PDF printing is enabled.
        // The tooltip is shown only in that mode.
        BtnImprimirTodo.Content = o.ImpresoraPdf ? "Imprimir todo ▾" : "Imprimir todo";
        BtnImprimirTodo.ToolTip = o.ImpresoraPdf ? "Imprimir en la impresora o generar la Impresión PDF (prevista para el cliente)" : null;
    }

    /// <summary>
    /// Menú contextual del editor: sugerencias de ortografía (o de tilde) para la palabra
    /// bajo el cursor y, después, las funciones de texto habituales.
    /// </summary>
    private void Editor_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu object was created in the constructor; this only rebuilds its items.
        var menu = Editor.ContextMenu;
        if (menu == null) return;
        menu.Items.Clear();
        var o = Funciones.Actual;
        // Snapshot of the text and caret used for every position in this method.
        string texto = Editor.Text;
        int pos = Editor.CaretIndex;
        // When the menu is opened from the keyboard CursorLeft is -1 and the caret position is
        // used. With the mouse, the character under the pointer is taken, snapped to the nearest
        // one.
        if (e.CursorLeft >= 0)
        {
            // Abierto con el mouse: la palabra que está bajo el puntero.
            int i = Editor.GetCharacterIndexFromPoint(Mouse.GetPosition(Editor), true);
            if (i >= 0) pos = i;
        }

        // Local helper: adds a clickable item running the given action and returns it; suggestions
        // are shown in bold.
        MenuItem Opcion(string titulo, Action accion, bool negrita = false)
        {
            var it = new MenuItem { Header = titulo, FontWeight = negrita ? FontWeights.Bold : FontWeights.Normal };
            it.Click += (_, _) => accion();
            menu.Items.Add(it);
            return it;
        }

        // Standard editing commands aimed at the editor, so Cut, Copy and Paste act on its
        // selection from a separate menu.
        void Comando(string titulo, RoutedUICommand comando, string atajo) =>
            menu.Items.Add(new MenuItem { Header = titulo, Command = comando, CommandTarget = Editor, InputGestureText = atajo });

        // Looked up only with spelling on and a position inside the text; a caret at the very end
        // gets no lookup.
        var err = o.Ortografia && pos < texto.Length ? Editor.GetSpellingError(pos) : null;
        if (err != null)
        {
            // Start and length of the marked error around pos, used to recover the word's text.
            int ini = Editor.GetSpellingErrorStart(pos);
            int largo = Editor.GetSpellingErrorLength(pos);
            // Bounds are checked before Substring; if they fall outside the text the word is empty
            // and the add-to-dictionary item is left out.
            string palabra = ini >= 0 && ini + largo <= texto.Length ? texto.Substring(ini, largo) : "";
            string? tilde = o.Tildes ? Funciones.SugerenciaTilde(palabra) : null;
            // The accent suggestion, when there is one, comes first. Duplicates are removed and at
            // most 8 entries remain, so an accent form WPF also suggests appears only once.
            var sugerencias = (tilde == null ? err.Suggestions : err.Suggestions.Prepend(tilde)).Distinct().Take(8).ToList();
            foreach (var sug in sugerencias)
                Opcion(sug, () => err.Correct(sug), true);
            // When nothing can be suggested, a disabled placeholder shows that instead of an empty
            // section.
            if (sugerencias.Count == 0)
                menu.Items.Add(new MenuItem { Header = "(sin sugerencias)", IsEnabled = false });
            menu.Items.Add(new Separator());
            // IgnoreAll is WPF's own action: the editor stops marking that word.
            Opcion("Omitir todas", err.IgnoreAll);
            if (palabra.Length > 0)
                Opcion("Agregar «" + palabra + "» al diccionario", () => { Funciones.AgregarAlDiccionario(palabra); AplicarFunciones(); });
            menu.Items.Add(new Separator());
        }
        else if (o.Tildes && texto.Length > 0)
        {
            // Accent-only branch, used when there is no spelling error here. k is clamped to the
            // last character; on a non-letter it steps back one. For "casa " with the caret at 5,
            // k becomes 4 (the space) and then 3.
            int k = Math.Min(pos, texto.Length - 1);
            if (k > 0 && !char.IsLetter(texto[k])) k--;
            // Only a letter starts a word search, so punctuation or a double space yields no
            // accent item.
            if (char.IsLetter(texto[k]))
            {
                // Grows left and right over letters only. In "el arbol." with k on 'b', ini
                // becomes 3 and fin 7, giving "arbol".
                int ini = k, fin = k;
                while (ini > 0 && char.IsLetter(texto[ini - 1])) ini--;
                while (fin < texto.Length - 1 && char.IsLetter(texto[fin + 1])) fin++;
                string palabra = texto.Substring(ini, fin - ini + 1);
                string? tilde = Funciones.SugerenciaTilde(palabra);
                // Offered only when a different accented form exists and the word is not already
                // in the personal dictionary.
                if (tilde != null && tilde != palabra && !Funciones.PalabrasDiccionario().Contains(palabra))
                {
                    Opcion("Poner tilde: " + tilde, () =>
                    {
                        // Replaces exactly the word's span with the accented form and leaves
                        // nothing selected.
                        Editor.Select(ini, palabra.Length);
                        Editor.SelectedText = tilde;
                        Editor.SelectionLength = 0;
                    }, true);
                    // Keeps the unaccented spelling by adding it to the personal dictionary, then
                    // re-registers the dictionary.
                    Opcion("Agregar «" + palabra + "» al diccionario", () => { Funciones.AgregarAlDiccionario(palabra); AplicarFunciones(); });
                    menu.Items.Add(new Separator());
                }
            }
        }

        // The standard editing commands always follow any spelling or accent section.
        Comando("Cortar", ApplicationCommands.Cut, "Ctrl+X");
        Comando("Copiar", ApplicationCommands.Copy, "Ctrl+C");
        Comando("Pegar", ApplicationCommands.Paste, "Ctrl+V");
        menu.Items.Add(new Separator());
        Comando("Seleccionar todo", ApplicationCommands.SelectAll, "Ctrl+A");
        menu.Items.Add(new Separator());
        // Opens the options dialog, the same as the ribbon button.
        Opcion("Funciones…", () => Funciones_Click(this, new RoutedEventArgs()));
    }

    /// <summary>Los errores que el corrector de WPF tiene marcados ahora mismo en el editor.</summary>
    private List<ErrorTexto> LeerErroresOrtograficos()
    {
        // Walks the errors WPF has marked so far, from the start of the text.
        var lista = new List<ErrorTexto>();
        string texto = Editor.Text;
        // A negative index means no marked error remains.
        int i = Editor.GetNextSpellingErrorCharacterIndex(0, LogicalDirection.Forward);
        while (i >= 0 && i < texto.Length)
        {
            int largo = Editor.GetSpellingErrorLength(i);
            // Stops on a zero length or a span past the end of the text.
            if (largo <= 0 || i + largo > texto.Length) break;
            var err = Editor.GetSpellingError(i);
            lista.Add(new ErrorTexto(i, largo, texto.Substring(i, largo), TipoError.Ortografia,
                err?.Suggestions.Take(8).ToList() ?? new List<string>()));
            // Stops at the end of the text; the loop also breaks when the next index does not move
            // forward, so it cannot spin on the same position.
            if (i + largo >= texto.Length) break;
            int siguiente = Editor.GetNextSpellingErrorCharacterIndex(i + largo, LogicalDirection.Forward);
            if (siguiente <= i) break;
            i = siguiente;
        }
        return lista;
    }

    /// <summary>
    /// Errores de ortografía del editor aunque la revisión esté apagada: la enciende un
    /// momento y espera a que el corrector termine de marcar (la cuenta se estabiliza).
    /// Quedan fuera las palabras del diccionario personal y las omitidas.
    /// </summary>
    private async Task<List<ErrorTexto>> ErroresOrtograficosAsync()
    {
        // Remembered so the editor's spell-check state is restored afterwards.
        bool estaba = SpellCheck.GetIsEnabled(Editor);
        if (!estaba)
        {
            try
            {
                // While spell check is off the dictionary may not be registered, so it is added
                // when missing.
                var dic = SpellCheck.GetCustomDictionaries(Editor);
                var uriDic = Funciones.UriDiccionario;
                if (!dic.Contains(uriDic)) dic.Add(uriDic);
            }
            catch
            {
                // sin diccionario personal se revisa igual
            }
            // Marking starts in the background once enabled; the loop below waits for it.
            SpellCheck.SetIsEnabled(Editor, true);
        }
        try
        {
            var lista = LeerErroresOrtograficos();
            // Up to 15 rounds, each waiting for the dispatcher to go idle and then 120 ms. From
            // the third round on, an unchanged error count ends the wait. The delays alone add up
            // to at most 1.8 s.
            for (int intento = 0; intento < 15; intento++)
            {
                // Lets the pending layout and spell-check work run before the next count.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(120);
                var nueva = LeerErroresOrtograficos();
                // The first two rounds never count as stable, so an early zero while marking is
                // still starting is not taken as the final result.
                bool estable = intento >= 2 && nueva.Count == lista.Count;
                lista = nueva;
                if (estable) break;
            }
            // Words in the personal dictionary and words omitted this session (compared
            // case-insensitively) are removed from the result.
            var palabras = Funciones.PalabrasDiccionario();
            return lista.Where(x => !palabras.Contains(x.Palabra) && !_omitidas.Contains(x.Palabra)).ToList();
        }
        finally
        {
            // Turned back off only if it was off on entry, so an editor that had spelling on keeps
            // it.
            if (!estaba) SpellCheck.SetIsEnabled(Editor, false);
        }
    }

    /// <summary>
    /// «Filólogo»: revisa ortografía y tildes antes de imprimir (si está activado) o a
    /// pedido. Devuelve false si el usuario detiene la impresión para corregir.
    /// </summary>
    private async Task<bool> FilologoAsync(bool soloRevisar = false)
    {
        // Outside an explicit check, a disabled Filólogo lets printing continue at once.
        if (!soloRevisar && !Funciones.Actual.Filologo) return true;
        // With no deed or no text there is nothing to review, and true lets the caller continue.
        if (_vm.Actual == null || string.IsNullOrWhiteSpace(Editor.Text)) return true;
        // Shown in the status bar while the check runs.
        _vm.Estado = "Filólogo: revisando ortografía y tildes…";
        // Wait cursor during the check, removed in the finally block even if the check throws.
        Mouse.OverrideCursor = Cursors.Wait;
        List<ErrorTexto> errores;
        try
        {
            // Spelling errors come from the editor's own checker, with dictionary and omitted
            // words already removed.
            var ortografia = await ErroresOrtograficosAsync();
            // The accent check gets the current text and the session's omitted words.
            var tildes = Funciones.RevisarTildes(Editor.Text, _omitidas);
            // Unir combines the spelling and accent findings into one list for the window.
            errores = Funciones.Unir(ortografia, tildes);
        }
        finally { Mouse.OverrideCursor = null; }

        // No findings: an explicit check says so in a message, and a pre-print check continues
        // silently.
        if (errores.Count == 0)
        {
            _vm.Estado = "Filólogo: no se encontraron errores de ortografía ni de tildes.";
            if (soloRevisar) Avisar("No se encontraron errores de ortografía ni de tildes.");
            return true;
        }
        // The last argument tells the window whether this run stands before printing.
        var win = new FilologoWindow(this, Editor.Text, errores, !soloRevisar);
        // Only OK counts as "continue"; cancel or close stops the print.
        bool seguir = win.ShowDialog() == true;
        // Words omitted in the window join the session set, so later checks skip them too.
        foreach (var palabra in win.Omitidas) _omitidas.Add(palabra);
        // The corrected text is written back only when it actually differs from the editor's.
        if (win.TextoFinal != Editor.Text) _vm.Texto = win.TextoFinal;
        // The window may have extended the personal dictionary, so the editor's dictionary is
        // registered again.
        AplicarFunciones();
        // An explicit check never blocks anything and always reports completion.
        if (soloRevisar)
        {
            _vm.Estado = "Filólogo: revisión terminada.";
            return true;
        }
        // Stopping a pre-print check leaves this status and returns false to the print gate.
        if (!seguir) _vm.Estado = "Impresión detenida por el Filólogo para corregir el texto.";
        return seguir;
    }

    /// <summary>Menú del botón «Imprimir todo» con la Impresión PDF activada (previsto para el cliente).</summary>
    private void BotonImprimirTodo_Click(object sender, RoutedEventArgs e)
    {
        // With PDF printing off, the button behaves as plain "print all" and no menu opens.
        if (!Funciones.Actual.ImpresoraPdf) { ImprimirTodo_Click(sender, e); return; }
        // Otherwise the button's own menu opens, placed by navigation mode like the other popups.
        BtnImprimirTodo.ContextMenu.PlacementTarget = BtnImprimirTodo;
        BtnImprimirTodo.ContextMenu.Placement = _menuVertical
            ? System.Windows.Controls.Primitives.PlacementMode.Right
            : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Opened from code because a ContextMenu normally opens only on right click.
        BtnImprimirTodo.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// «Impresión PDF»: guarda lo que se imprimiría como un .pdf real (no pasa por
    /// el dispositivo del sistema). Para cuando el cliente no tiene impresora.
    /// </summary>
    private async void ImpresionPdf_Click(object sender, RoutedEventArgs e)
    {
        // Same gates as paper printing, so the PDF matches what would be printed.
        if (!await AntesDeImprimirAsync()) return;
        // The pages come from the refreshed layout.
        var paginas = PaginasParaImprimir();
        if (paginas is null) return;
        // Known non-null here because the gates above passed.
        var esc = _vm.Actual!;
        var dlg = new SaveFileDialog { Title = "Guardar en PDF", Filter = "Archivo PDF (*.pdf)|*.pdf",
            FileName = $"Escritura {esc.Numero} - {esc.Acto}".Trim(' ', '-') };
        // Cancelling the save dialog ends the handler.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The PDF is drawn with WPF visuals, so it is written on the UI thread.
            new Protocolo.Impresion.ExportadorPdf().Exportar(paginas, _vm.Perfil, _vm.Fuente, dlg.FileName, $"Escritura {esc.Numero}");
            // Shows only the file name, not the full path.
            _vm.Estado = "Escritura guardada en PDF: " + Path.GetFileName(dlg.FileName);
            // Opening goes through the shell, so the system's default PDF viewer is used.
            if (Confirmar("¿Desea abrir el archivo?", "Impresión PDF")) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Avisar("No se pudo guardar el PDF:\n\n" + ex.Message, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Puerta única de impresión: primero el Filólogo corrige; recién después se asegura
    /// el Proceso de entrelineado y se deja imprimir.
    /// </summary>
    private async Task<bool> AntesDeImprimirAsync()
    {
        // Short-circuit order: text check, then the Filólogo (which may change the text), then the
        // start position. Each step runs only if the previous one returned true, so the start
        // position is chosen for the corrected text.
        return HayEscrituraConTexto() &&
               await FilologoAsync(soloRevisar: false) &&
               await AsegurarProcesoEntrelineadoAsync();
    }

    /// <summary>Ventana «Libros»: crear tomos y editar los datos del notario.</summary>
    private async void Libros_Click(object sender, RoutedEventArgs e)
    {
        // The books window is modal; the book chosen in it is read afterwards.
        var win = new LibrosWindow(this);
        win.ShowDialog();
        // Reloads the books with the book chosen in the window.
        await _vm.RecargarLibrosAsync(win.LibroSeleccionado);
    }

    private async void ImprimirTodo_Click(object sender, RoutedEventArgs e)
    {
        // Same pre-print gates as every print path.
        if (!await AntesDeImprimirAsync()) return;
        // The layout is refreshed just before printing.
        var paginas = PaginasParaImprimir();
        if (paginas is null) return;
        // The confirmation states the number of faces and the printer. Example: "Se imprimirán 6
        // cara(s) … en «la impresora predeterminada»".
        if (!Confirmar(
                $"Se imprimirán {paginas.Count} cara(s) de forma continua en «{NombreImpresora()}».\n\n" +
                "Hágalo con precaución. ¿Desea continuar?",
                "Imprimir toda la escritura")) return;
        // A null selection means every page; the job name carries the deed number.
        await ImprimirAsync(paginas, null, $"Escritura {_vm.Actual!.Numero}");
    }

    private async void ImprimirPersonalizada_Click(object sender, RoutedEventArgs e)
    {
        // Same gates as printing everything.
        if (!await AntesDeImprimirAsync()) return;
        var paginas = PaginasParaImprimir();
        if (paginas is null) return;
        // Page titles numbered from 1 are shown in the prompt, so the user can pick by number.
        var listado = string.Join("\n", paginas.Select((p, i) => $"{i + 1}. {p.Titulo}"));
        var campos = DialogoCampos.Pedir(this, "Impresión personalizada",
        [
            new Campo("rango", "Seleccione las páginas que desea imprimir", "")
        ], $"Ejemplos: 1, 3, 7  ·  1-4  ·  2, 5-7\n\nPáginas de esta escritura:\n{listado}", "Imprimir");
        // Null means the prompt was cancelled.
        if (campos == null) return;
        try
        {
            // The typed text is interpreted against the page count. A FormatException from a bad
            // entry is shown as a warning, and nothing is printed.
            var sel = RangoPaginas.Interpretar(campos["rango"], paginas.Count);
            // The typed range is kept in the job name.
            await ImprimirAsync(paginas, sel, $"Escritura {_vm.Actual!.Numero} (páginas {campos["rango"]})");
        }
        catch (FormatException ex) { Avisar(ex.Message, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Doble cara MANUAL: primero los frentes; luego el usuario voltea las hojas y
    /// da OK para los vueltos.
    /// </summary>
    private async void ImprimirDobleCara_Click(object sender, RoutedEventArgs e)
    {
        // Same gates as the other print paths.
        if (!await AntesDeImprimirAsync()) return;
        var paginas = PaginasParaImprimir();
        if (paginas is null) return;
        // 1-based page numbers split by face. Example: pages F1, V1, F2, V2 give fronts [1, 3] and
        // backs [2, 4].
        var frentes = paginas.Select((p, i) => (p, pagina: i + 1))
            .Where(x => x.p.Cara == Cara.Frente).Select(x => x.pagina).ToList();
        // The backs use the same 1-based numbering as the fronts.
        var vueltos = paginas.Select((p, i) => (p, pagina: i + 1))
            .Where(x => x.p.Cara == Cara.Vuelto).Select(x => x.pagina).ToList();
        // Declining prints nothing.
        if (!Confirmar("Impresión a doble cara MANUAL:\nprimero se imprimen los FRENTES y luego los VUELTOS.\n\n¿Desea continuar?", "Imprimir doble cara")) return;

        // A failed or stopped fronts pass ends here, so no backs are sent and the deed is not
        // marked printed.
        if (frentes.Count > 0 &&
            !await ImprimirAsync(paginas, frentes, $"Escritura {_vm.Actual!.Numero} — frentes", marcarImpresa: false)) return;
        // With no backs the job ends after the fronts, which then leave the deed unmarked because
        // marcarImpresa was false.
        if (vueltos.Count > 0)
        {
            // In prevention mode each sheet has its own confirmation window showing the face, so
            // this general "turn the sheets" notice is skipped.
            if (!_vm.Perfil.ModoPrevencion)
                Avisar("Cuando terminen de salir los frentes, voltee las hojas y vuelva a colocarlas en la bandeja.\n\nPresione Aceptar para imprimir los vueltos.", MessageBoxImage.Information);
            // Only the backs pass mark the deed as printed.
            await ImprimirAsync(paginas, vueltos, $"Escritura {_vm.Actual!.Numero} — vueltos", marcarImpresa: true);
        }
    }

    /// <summary>
    /// A null or empty printer name shows "la impresora predeterminada".
    /// </summary>
    private string NombreImpresora(PerfilImpresion? perfil = null) =>
        (perfil ?? _vm.Perfil).Impresora is { Length: > 0 } impresora ? impresora : "la impresora predeterminada";

    /// <summary>
    /// Envía las páginas seleccionadas (números de página). El modo de prevención
    /// recorre las hojas una por una con su confirmación previa.
    /// </summary>
    /// <returns>true si salieron todas las hojas; false si se canceló o falló.</returns>
    private async Task<bool> ImprimirAsync(IReadOnlyList<PaginaProtocolo> paginas, IReadOnlyCollection<int>? seleccion,
        string trabajo, bool marcarImpresa = true, bool hojaYaImpresa = false,
        PerfilImpresion? perfilUsar = null, FuenteSpec? fuenteUsar = null)
    {
        // Without a selection every page 1…Count is printed. Duplicates are removed and the
        // numbers sorted; for example [3, 1, 3] becomes [1, 3].
        var indices = (seleccion ?? Enumerable.Range(1, paginas.Count)).Distinct().OrderBy(i => i).ToList();
        // El testimonio usa su propio perfil sin tocar el de la impresora en uso.
        var perfil = perfilUsar ?? _vm.Perfil;
        // Prevention mode sends one sheet per job and asks for confirmation before each one.
        if (perfil.ModoPrevencion)
        {
            for (int k = 0; k < indices.Count; k++)
            {
                // Selection numbers are 1-based, hence the -1 when indexing the pages.
                var pag = paginas[indices[k] - 1];
                // A sheet counts as a reverse when it is a back face, or when it was already
                // printed, as for an entrelineado.
                bool reverso = hojaYaImpresa || pag.Cara == Cara.Vuelto;
                // The confirmation shows the face, folio and sheet k+1 of the total.
                if (!PrepararHojaWindow.Confirmar(this, pag.Cara, pag.Folio, k + 1, indices.Count, perfil, reverso))
                {
                    // Example: cancelling the third of 5 sheets reports that 2 of 5 were printed;
                    // cancelling the first says "Impresión cancelada.".
                    _vm.Estado = k == 0 ? "Impresión cancelada."
                        : $"Impresión detenida: se imprimieron {k} de {indices.Count} hojas.";
                    return false;
                }
                // One job per sheet, named after the page. A failure has already shown its message
                // and stops the rest.
                if (!EnviarAImpresora(paginas, [indices[k]], trabajo + " — " + pag.Titulo, perfil, fuenteUsar)) return false;
                // 400 ms pause between sheets.
                await Task.Delay(400); // respiro entre hojas
            }
        }
        else if (!EnviarAImpresora(paginas, indices, trabajo, perfil, fuenteUsar)) return false;
        // Reached only when every sheet was sent.
        _vm.Estado = "Enviado a " + NombreImpresora(perfil) + ": " + trabajo;
        Funciones.AlertaImpresion(false);
        // Only the open deed is marked, and only when its state is below Impresa in the enum
        // order, so later states are never lowered.
        if (marcarImpresa && _vm.Actual is { Estado: < EstadoEscritura.Impresa } esc)
        {
            esc.Estado = EstadoEscritura.Impresa;
            await _vm.GuardarAsync();
            _vm.RefrescarActual();
        }
        return true;
    }

    /// <returns>true si el dispositivo aceptó el trabajo; false si falló y el aviso ya quedó dado.</returns>
    private bool EnviarAImpresora(IReadOnlyList<PaginaProtocolo> paginas, IReadOnlyCollection<int> seleccion,
                                  string trabajo, PerfilImpresion? perfil = null, FuenteSpec? fuente = null)
    {
        try
        {
            // Wait cursor while the job is handed to the printing service, cleared in finally.
            Mouse.OverrideCursor = Cursors.Wait;
            // The given profile and font are used, or the view model's when none is given.
            Servicios.Impresion.Imprimir(paginas, perfil ?? _vm.Perfil,
                fuente ?? _vm.Fuente, trabajo, seleccion);
            // For the statistics only valid page numbers on front faces are counted. Example: a
            // selection {1, 2, 3} over F, V, F logs 3 faces and 2 fronts.
            RegistrarImpresion(trabajo, perfil ?? _vm.Perfil, seleccion.Count, null,
                seleccion.Count(i => i >= 1 && i <= paginas.Count && paginas[i - 1].Cara == Cara.Frente));
            // True only when the service call returned without throwing.
            return true;
        }
        catch (Exception ex)
        {
            // Un fallo tiene que quedar en la bitácora, no morir en el aviso.
            RegistrarImpresion(trabajo, perfil ?? _vm.Perfil, seleccion.Count, ex, 0);
            // The exception message is shown, and the caller gets false.
            Avisar("No se pudo imprimir:\n\n" + ex.Message, MessageBoxImage.Error);
            return false;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Botón «Imprimir testimonio»: la misma escritura en papel de seguridad, con el
    /// formato de testimonio elegido en su ventana.
    /// </summary>
    private async void Testimonio_Click(object sender, RoutedEventArgs e)
    {
        // Only the text gate and the Filólogo apply. A testimony needs no start position, so
        // AntesDeImprimirAsync is not used.
        if (!HayEscrituraConTexto()) return;
        // La muestra al cliente debe salir tan limpia como lo impreso.
        if (!await FilologoAsync(soloRevisar: false)) return;
        var esc = _vm.Actual!;
        // Saved first so the testimony window works from the stored deed.
        if (_vm.Modificada) await _vm.GuardarAsync();
        // Only profiles of type Testimonio are offered.
        var perfiles = (await Servicios.Datos.PerfilesAsync())
                       .Where(p => p.Tipo == TipoHoja.Testimonio).ToList();
        if (perfiles.Count == 0)
        {
            // Aun sin lista guardada, se puede imprimir de una vez con el testimonio de siempre.
            var nuevo = PerfilImpresion.NuevoTestimonio(_vm.Perfil.Impresora);
            // The default testimony profile is created, saved and offered right away, on the
            // printer currently in use.
            await Servicios.Datos.GuardarAsync(nuevo);
            perfiles.Add(nuevo);
        }
        // The notary of the current book, or else the first notary on record.
        var notario = _vm.LibroActual?.Notario ??
                      (await Servicios.Datos.NotariosAsync()).FirstOrDefault();
        var dlg = new TestimonioWindow(this, esc, _vm.LibroActual, notario, perfiles, _vm.TextoCorrido);
        // Continuing needs both OK and a chosen profile.
        if (dlg.ShowDialog() != true || dlg.Perfil == null) return;
        // The confirmation uses the ordinal chosen in the window, lower-cased.
        if (!Confirmar($"Se imprimirá el {dlg.Ordinal.ToLowerInvariant()} testimonio de la escritura N.° {esc.Numero}: " +
                       $"{dlg.Paginas.Count} cara(s) en papel de seguridad, en «{NombreImpresora(dlg.Perfil)}».\n\nColoque el papel de seguridad en la impresora. ¿Desea continuar?",
            "Imprimir testimonio")) return;
        // ImprimirAsync answers true only after the whole job went out, so the testimony count is
        // raised only on success and only if the same deed is still open.
        if (await ImprimirAsync(dlg.Paginas, null, $"Testimonio escritura {esc.Numero}",
                marcarImpresa: false, perfilUsar: dlg.Perfil, fuenteUsar: dlg.Fuente) && _vm.Actual?.Id == esc.Id)
        {
            // Math.Max keeps the highest testimony number issued. Example: 3 issued and number 2
            // reprinted leaves 3.
            esc.TestimoniosExpedidos = Math.Max(esc.TestimoniosExpedidos, dlg.NumeroTestimonio);
            esc.FechaUltimoTestimonio = DateTime.Now;
            // Saved through the view model, which holds this same open deed.
            await _vm.GuardarAsync();
        }
    }

    /// <summary>Anota cada envío a impresión en la bitácora y, si salió bien, en las estadísticas.</summary>
    private static void RegistrarImpresion(string trabajo, PerfilImpresion perfil, int caras, Exception? error, int frentes)
    {
        // Classification: a Testimonio profile first, then any job whose name starts with
        // "Entrelineado", as Entrelineado_Click names its job; everything else, folio numbering
        // included, counts as Protocolo.
        var tipo = perfil.Tipo == TipoHoja.Testimonio ? "Testimonio"
            : trabajo.StartsWith("Entrelineado", StringComparison.OrdinalIgnoreCase) ? "Entrelineado" : "Protocolo";
        // Every send is logged, with success or failure and the error message.
        Bitacora.Impresion(trabajo, tipo, perfil.Nombre, perfil.Impresora, caras, error is null, error?.Message ?? "");
        // Failures also go to the error log; successes go to the face and front statistics.
        if (error is not null)
            Bitacora.Error("Imprimir (" + tipo + ")", error);
        else
            Estadisticas.Registrar(tipo, caras, frentes);
    }

    /// <summary>
    /// «Razón notarial»: arma el texto con los datos del libro y de la escritura abierta;
    /// el resultado abre una escritura nueva o se inserta en el editor.
    /// </summary>
    private async void Razon_Click(object sender, RoutedEventArgs e)
    {
        // Only the current book's deeds are counted for the variables below.
        var libro = _vm.LibroActual;
        // With no book the list is empty, so both counts are 0. HojasUtilizadas is empty because
        // Max over no nullable values gives null.
        var escrituras = libro == null ? new List<Escritura>()
            : await Servicios.Datos.EscriturasAsync(libro.Id);
        // The first notary on record supplies the place.
        var notario = (await Servicios.Datos.NotariosAsync()).FirstOrDefault();
        var hoy = DateTime.Now;
        // Named values passed to the template window.
        var variables = new Dictionary<string, string>
        {
            ["NumeroLibro"] = libro?.Numero.ToString() ?? "",
            ["TotalHojas"] = libro?.TotalHojas.ToString() ?? "",
            ["FechaVencimiento"] = libro?.FechaVencimiento is { } ff ? FechaALetras.Fecha(ff, true) : "",
            ["InstrumentosAutorizados"] = escrituras.Count(x => x.Estado is not (EstadoEscritura.NoPaso or EstadoEscritura.Borrador)).ToString(),
            ["InstrumentosNoPasaron"] = escrituras.Count(x => x.Estado == EstadoEscritura.NoPaso).ToString(),
            ["HojasUtilizadas"] = escrituras.Max(x => x.FolioFin)?.ToString() ?? "",
            ["Lugar"] = notario?.Domicilio ?? "",
            ["Fecha"] = FechaALetras.Fecha(hoy, true),
            ["FechaOtorgamiento"] = FechaALetras.FechaHora(hoy),
            ["NumeroEscritura"] = _vm.Actual?.Numero.ToString() ?? "",
            ["FolioInicial"] = _vm.Actual?.FolioInicio is { } fi ? fi + (_vm.Actual.CaraInicio == Cara.Vuelto ? " vuelto" : " frente") : "",
            ["FolioFinal"] = _vm.Actual?.FolioFin is { } fol ? fol + (_vm.Actual.CaraFin == Cara.Vuelto ? " vuelto" : " frente") : "",
            ["Destinatario"] = _vm.Actual?.Otorgantes ?? "",
        };
        var dlg = new RazonNotarialWindow(this, variables);
        // Cancel or an empty result does nothing.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.TextoResultado)) return;
        // A new deed is created when the user chose one or when none is open; otherwise the text
        // is inserted at the caret.
        if (dlg.Accion == AccionRazon.NuevaEscritura || _vm.Actual == null)
            await _vm.NuevaAsync(dlg.TextoResultado);
        else InsertarEnEditor(dlg.TextoResultado);
    }

    // ── Lector de pantalla: lea en voz la selección o la escritura entera ─────
    private void Lector_Click(object sender, RoutedEventArgs e)
    {
        // The reader menu opens from code, placed by navigation mode.
        BtnLector.ContextMenu.PlacementTarget = BtnLector;
        BtnLector.ContextMenu.Placement = _menuVertical
            ? System.Windows.Controls.Primitives.PlacementMode.Right
            : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Opened from code because a ContextMenu normally opens only on right click.
        BtnLector.ContextMenu.IsOpen = true;
    }

    private void LectorIniciar_Click(object sender, RoutedEventArgs e)
    {
        // Con texto seleccionado se lee eso; si no, toda la escritura.
        var texto = Editor.SelectionLength > 1 ? Editor.SelectedText : Editor.Text;
        // The lector service reads it aloud.
        Servicios.Lector.Leer(texto);
    }

    /// <summary>
    /// Toggles pause and resume on the same service.
    /// </summary>
    private void LectorPausar_Click(object sender, RoutedEventArgs e) =>
        Servicios.Lector.PausarReanudar();

    /// <summary>
    /// Stops the voice, as closing the window also does.
    /// </summary>
    private void LectorDetener_Click(object sender, RoutedEventArgs e) =>
        Servicios.Lector.Detener();

    /// <summary>«Índice»: las escrituras del libro actual.</summary>
    private async void Indice_Click(object sender, RoutedEventArgs e)
    {
        // The index is per book, so a book must be selected.
        if (_vm.LibroActual == null) { Avisar("Seleccione un libro de protocolo.", MessageBoxImage.Information); return; }
        var escrituras = await Servicios.Datos.EscriturasAsync(_vm.LibroActual.Id);
        // Shows the deeds of the current book in a modal window.
        new IndiceWindow(this, _vm.LibroActual, escrituras).ShowDialog();
    }

    /// <summary>«Numerar hojas»: imprime el número de folio en el frente de hojas en blanco.</summary>
    private async void Numerar_Click(object sender, RoutedEventArgs e)
    {
        // Default range 1–10 in words. The formats are words, zero-padded "No. 001" and a plain
        // number.
        var campos = DialogoCampos.Pedir(this, "Numeración de hojas",
        [
            new Campo("desde", "Desde el folio", "1"),
            new Campo("hasta", "Hasta el folio", "10"),
            new Campo("formato", "Formato", "En letras", ["En letras", "No. 001", "Número simple"])
        ], "Se imprime el número de folio en el FRENTE de cada hoja, arriba a la derecha del área de escritura. Coloque las hojas en blanco en la bandeja en orden.", "Imprimir");
        // Null means the prompt was cancelled.
        if (campos == null) return;
        // Rejects non-numeric input, a start below 1, and an end before the start.
        if (!int.TryParse(campos["desde"], out int desde) || !int.TryParse(campos["hasta"], out int hasta) || desde < 1 || hasta < desde)
        { Avisar("Rango de folios no válido.", MessageBoxImage.Warning); return; }
        // Caps each batch by comparing the difference between the two folios with 500.
        if (hasta - desde > 500) { Avisar("Máximo 500 hojas por tanda."); return; }

        // The sheet geometry supplies the paper width and the front face's margins.
        var hoja = _vm.Hoja;
        var frente = hoja.Frente;
        // Each page carries no deed text, only the folio number as free text.
        var paginas = new List<PaginaProtocolo>();
        for (int n = desde; n <= hasta; n++)
        {
            string texto;
            // Example for folio 7: "No. 001" gives "No. 007", "Número simple" gives "7", and words
            // gives the converted number with a capital first letter.
            switch (campos["formato"])
            {
                case "No. 001": texto = $"No. {n:000}"; break;
                case "Número simple": texto = n.ToString(); break;
                default: texto = Capitalizar(NumeroALetras.Convertir(n)); break;
            }
            // Every sheet is printed as a front, since only fronts are numbered.
            var pagina = new PaginaProtocolo { Folio = n, Cara = Cara.Frente };
            // Arriba a la derecha del área de escritura.
            pagina.TextosLibres.Add(new TextoLibre(texto,
                hoja.PapelAnchoMm - frente.DerechoMm,
                Math.Max(10, frente.SuperiorMm - 4),
                AlineacionTexto.Derecha,
                null, null));
            paginas.Add(pagina);
        }
        // The confirmation states the count and the folio range.
        if (!Confirmar($"Se numerarán {paginas.Count} hoja(s), del folio {desde} al {hasta}. ¿Continuar?", "Numerar hojas"))
            return;
        // marcarImpresa is false because these sheets are not the open deed.
        await ImprimirAsync(paginas, null, $"Numeración de folios {desde}-{hasta}", marcarImpresa: false);
    }

    /// <summary>
    /// Upper-cases only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Capitalizar(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>
    /// «Letras»: total en letras. Si hay texto seleccionado y es un número, lo
    /// convierte directo (sexo por defecto = masculino); si no, abre la ventana.
    /// </summary>
    private void Letras_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed selection is tried as a number first.
        var seleccion = Editor.SelectedText.Trim();
        // Converted directly only when the selection reads as a number with no fractional part. A
        // value such as 12.5 opens the window prefilled with the selection instead.
        if (seleccion.Length > 0 && NumeroALetras.IntentarLeer(seleccion, out var n) && n == Math.Truncate(n))
        {
            // The number is written in words at the caret, replacing the selection.
            InsertarEnEditor(NumeroALetras.Convertir((long)n));
            return;
        }
        var dlg = new NumerosLetrasWindow(this, seleccion);
        // The window's result is inserted only on OK.
        if (dlg.ShowDialog() == true) InsertarEnEditor(dlg.Resultado);
    }

    /// <summary>
    /// «Correo»: crea el mensaje en el programa de correo predeterminado con el
    /// texto de la escritura.
    /// </summary>
    private void Correo_Click(object sender, RoutedEventArgs e)
    {
        // An open deed is required; its number, act and text fill the message.
        if (_vm.Actual == null) { Avisar("No hay una escritura abierta."); return; }
        try
        {
            // A failure to open the mail program is shown as a warning.
            Documentos.AbrirCorreo(
                $"Escritura N.° {_vm.Actual.Numero} — {_vm.Actual.Acto}", _vm.Actual.Texto);
        }
        catch (Exception ex) { Avisar("No se pudo abrir el programa de correo: " + ex.Message, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// «Entrelineado»: imprime una entrelínea en una hoja ya impresa, entre el renglón
    /// indicado y el siguiente.
    /// </summary>
    private async void Entrelineado_Click(object sender, RoutedEventArgs e)
    {
        var hoja = _vm.Hoja;
        // The line choices run from 1 to the sheet's lines per face.
        var renglones = Enumerable.Range(1, hoja.RenglonesPorCara).Select(i => i.ToString()).ToList();
        var campos = DialogoCampos.Pedir(this, "Entrelineado",
        [
            new Campo("cara", "Orientación de la hoja", "Frente", ["Frente", "Vuelto"]),
            new Campo("renglon", "¿Debajo de qué renglón? (el texto se imprime entre ese renglón y el siguiente)", "1", renglones),
            new Campo("texto", "Entrelínea", "", multilinea: true)
        ], $"Se imprime con {_vm.Fuente.Nombre} {_vm.Fuente.TamanoPt} pt, subido {hoja.DesplazamientoEntrelineaMm:0.##} mm " +
           "respecto del renglón (ajustable en Calibrar). Coloque la hoja ya impresa en la bandeja.", "Imprimir");
        // Null means the prompt was cancelled.
        if (campos == null) return;
        // Blank text is refused before anything is printed.
        if (string.IsNullOrWhiteSpace(campos["texto"]))
            { Avisar("Debe agregar el texto a entrelinear."); return; }
        var cara = campos["cara"] == "Vuelto" ? Cara.Vuelto : Cara.Frente;
        int renglon = Math.Min(int.Parse(campos["renglon"]) + 1, hoja.RenglonesPorCara);
        // The layout engine builds one page holding only the interline text.
        var pagina = MotorProtocolo.Entrelinea(campos["texto"], cara, renglon, 0, hoja);
        // hojaYaImpresa makes prevention mode treat the sheet as already printed, and the deed's
        // state is not changed.
        await ImprimirAsync([pagina], null, "Entrelineado", marcarImpresa: false, hojaYaImpresa: true);
    }

    // Doble clic en la maqueta: atajo para calibrar las medidas de impresión.
    private void VistaPrevia_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click opens calibration; single clicks pass through.
        if (e.ClickCount != 2) return;
        // Marked handled so the click does not also reach the elements behind the preview.
        e.Handled = true;
        Medidas_Click(sender, new RoutedEventArgs());
    }

    // ── Calibración (X / Y independientes) ──────────────────
    private async void Medidas_Click(object sender, RoutedEventArgs e)
    {
        // Calibrar la impresora vigente: sus medidas se guardan sobre su propio perfil.
        var perfil = _vm.Perfil;
        // The window edits the profile object in use; that same object is saved after OK.
        var win = new MedidasWindow(this, perfil);
        if (win.ShowDialog() != true) return;
        await Servicios.Datos.GuardarAsync(perfil);
        // Reloads the profiles, keeping this one selected, so the new measurements apply from then
        // on.
        await _vm.CargarPerfilesAsync(perfil.Id);
        ActualizarBarraPerfil();
        _vm.Estado = $"Medidas de «{perfil.Nombre}» guardadas.";
    }

    // ── Impresoras configuradas ─────────────────────────────
    private void Impresoras_Click(object sender, RoutedEventArgs e)
    {
        // Built fresh on every click, so the check mark and the list follow the current profiles.
        var menu = new ContextMenu { Padding = new Thickness(4), FontSize = 13 };
        // Disabled header.
        menu.Items.Add(new MenuItem
        {
            Header = "IMPRESORA EN USO",
            IsEnabled = false, FontSize = 11, FontWeight = FontWeights.SemiBold
        });
        foreach (var perfil in _vm.Perfiles)
        {
            // Matched by id, so the profile in use is checked and shown in semi-bold.
            bool activa = _vm.Perfil?.Id == perfil.Id;
            var item = new MenuItem
            {
                Header = (perfil.Predeterminado ? "★ " : "") + perfil.Nombre,
                IsCheckable = true,
                IsChecked = activa,
                Padding = new Thickness(6, 5, 6, 5),
                FontWeight = activa ? FontWeights.SemiBold : FontWeights.Normal,
                ToolTip = string.IsNullOrEmpty(perfil.Impresora) ? "Impresora predeterminada de Windows" : perfil.Impresora,
            };
            var elegido = perfil;
            // Choosing an item makes that profile the one in use for the following prints.
            item.Click += (_, _) =>
            {
                _vm.Perfil = elegido;
                ActualizarBarraPerfil();
                _vm.Estado = "Impresora en uso: " + elegido.Nombre;
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var administrar = new MenuItem { Header = "Administrar impresoras…", Padding = new Thickness(6, 5, 6, 5) };
        administrar.Click += AdministrarImpresoras_Click;
        menu.Items.Add(administrar);
        // Placed next to the clicked button, like the other popups.
        menu.PlacementTarget = (UIElement)sender;
        menu.Placement = _menuVertical ? System.Windows.Controls.Primitives.PlacementMode.Right
                                       : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private async void AdministrarImpresoras_Click(object sender, RoutedEventArgs e)
    {
        // The window starts with the profile in use.
        var win = new ImpresorasWindow(this, _vm.Perfil.Id);
        win.ShowDialog();
        // Reloads the profiles, selecting the one the window marked active, or else the one in use
        // before.
        await _vm.CargarPerfilesAsync(win.PerfilActivoId ?? _vm.Perfil!.Id);
        ActualizarBarraPerfil();
        // The status shows which printer profile is in use after reloading.
        _vm.Estado = "Impresora en uso: " + _vm.Perfil!.Nombre;
    }

    /// <summary>
    /// Static help text ending with the database path.
    /// </summary>
    private void Ayuda_Click(object sender, RoutedEventArgs e) =>
        Avisar(
            "FLUJO DE TRABAJO\n\n" +
            "1. Libros: cree el tomo de protocolo y los datos del notario.\n" +
            "2. Nueva escritura (o Abrir escritura para importar un .docx/.txt).\n" +
            "3. Escriba o pegue el texto. La vista previa muestra la hoja de protocolo en tiempo real.\n" +
            "4. Proceso de entrelineado: elija frente/vuelto, folio y renglón donde empieza.\n" +
            "   El sistema sugiere la siguiente posición libre según la escritura anterior.\n" +
            "5. Imprimir: todo, páginas específicas o doble cara manual. No aparece el diálogo de Windows:\n" +
            "   el papel, la escala (100 %) y los márgenes salen de «Calibrar».\n\n" +
            "CALIBRACIÓN (una vez por impresora)\n" +
            "Calibrar → Imprimir calibración. Ponga la hoja impresa sobre una hoja de protocolo a contraluz\n" +
            "y corrija X / Y en milímetros hasta que coincidan los renglones.\n\n" +
            "ATAJOS: Ctrl+N nueva · Ctrl+S guardar · Ctrl+E enviar a protocolo · Ctrl+P imprimir todo\n\n" +
            "Base de datos: " + Servicios.Datos.RutaBaseDatos,
            MessageBoxImage.Information);

    /// <summary>Ventana de temas.</summary>
    private void Temas_Click(object sender, RoutedEventArgs e)
    {
        new TemasWindow(this).ShowDialog();
    }

    private void AcercaDe_Click(object sender, RoutedEventArgs e)
    {
        // Three version parts, for example "2.4.1"; "1.0.0" when the assembly carries no version.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        string msg =
            $"Nuevo Protocolo {version}\n" +
            "Gestor e impresor de protocolo notarial\n\n" +
            "Servicios Notariales Ficticios Ltda.\nIng. Mario Ficticio\n" +
            "www.proveedor.example · 5555-0100\n\n" +
            "──────── LICENCIA ────────\n" +
            TextoLicencia() + "\n\n" +
            "¿Desea ver o renovar la licencia (subir un nuevo licencia.json)?";
        // No is the default button. Yes opens the licence window, as the licence button does.
        if (MessageBox.Show(this, msg, "Acerca de Nuevo Protocolo",
                MessageBoxButton.YesNo, MessageBoxImage.Information,
                MessageBoxResult.No) == MessageBoxResult.Yes)
            Licencia_Click(sender, e);
    }

    /// <summary>
    /// Also used for the audit window, so it is static and reads only the licence service.
    /// </summary>
    internal static string TextoLicencia()
    {
        var s = Servicios.Licencias;
        var lic = s.Actual;
        // With no licence only this line is returned.
        if (lic == null) return "Sin licencia activada.";
        var linea = new List<string> { $"Plan: {lic.NombrePlan}" };
        if (!string.IsNullOrWhiteSpace(lic.Cliente)) linea.Add($"Licenciado a: {lic.Cliente}");
        // A trial shows its install date; a paid licence shows its serial number and issue date.
        if (lic.EsPrueba) linea.Add($"Instalado: {lic.FechaEmision:dd/MM/yyyy}");
        else { linea.Add($"Número de serie: {lic.Serie}"); linea.Add($"Emitida: {lic.FechaEmision:dd/MM/yyyy}"); }
        if (lic.EsIlimitada) linea.Add("Vence: nunca (licencia ilimitada)");
        else
        {
            // A missing day count shows as 0.
            var dias = lic.DiasRestantes(s.Hoy) ?? 0;
            linea.Add($"Vence: {lic.Vence:dd/MM/yyyy}");
            // Any state other than Vigente is shown as expired, whatever the day count.
            linea.Add(s.Estado != EstadoLicencia.Vigente ? "Estado: VENCIDA" : $"Estado: vigente — quedan {dias} día{(dias == 1 ? "" : "s")}");
        }
        linea.Add("");
        linea.Add("La licencia se guarda en:");
        // The folder where licencia.json is kept, so the user can find or replace the file.
        linea.Add(Path.Combine(RutasApp.CarpetaDatos, "licencia.json"));
        linea.Add("");
        linea.Add("Para renovar o cambiar de plan:");
        linea.Add("Servicios Notariales Ficticios Ltda.\nIng. Mario Ficticio\nTel. / WhatsApp: (+506) 5555-0100\ninfo@proveedor.example\nwww.proveedor.example");
        // The lines are joined with line breaks for the message boxes and the audit window.
        return string.Join("\n", linea);
    }
}

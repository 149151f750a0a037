/*
 * Drives the editing of deeds (Escritura) inside a protocol book. It loads print profiles, books
 * and a deed list filtered by tags and search text, and keeps one deed open in Actual. Choosing a
 * book reloads the list. Choosing a deed saves the previous one's pending edits and then opens the
 * new one at its start position. Any edit sets Modificada, which starts a 60-second autosave
 * countdown. Changes to the text or layout restart a 400 ms timer that runs the layout engine and
 * renders page images into Paginas. Overlapping list reloads are settled by the _cargas generation
 * counter.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using Protocolo.App.Infraestructura;
using static Protocolo.App.Infraestructura.Servicios;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Protocolo.Core.Utilidades;
using Protocolo.Impresion;

namespace Protocolo.App.VistaModelos
{
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Debounce timer for the preview. Each ProgramarVistaPrevia restarts it, and its tick
        /// stops it, so the preview is built once, 400 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _temporizador;
        private LibroProtocolo? _libroActual;
        /// <summary>
        /// Only the list selection, which can differ from _actual: after NuevaAsync the selection
        /// is null while a deed is open. Code inside the class writes this field directly so that
        /// AbrirAsync is not triggered.
        /// </summary>
        private Escritura? _seleccionada;
        private Escritura? _actual;
        private bool _modificada;
        // Autoguardado: se guarda solo si hubo cambios
        public const int SegundosAutoguardado = 60;
        /// <summary>
        /// Created on the first countdown and reused afterwards, so its Tick handler is attached
        /// only once.
        /// </summary>
        private DispatcherTimer? _relojAutoguardado;
        /// <summary>
        /// Seconds left before the autosave. TextoAutoguardado shows it as m:ss, so 75 becomes
        /// "1:15" and 9 becomes "0:09".
        /// </summary>
        private int _restante;
        /// <summary>
        /// True while an autosave is awaiting, so ticks that arrive meanwhile neither count down
        /// nor start a second save.
        /// </summary>
        private bool _autoguardando;
        /// <summary>
        /// Generation number of the latest list reload; an older reload that sees a newer number
        /// drops its results.
        /// </summary>
        private int _cargas;

        public ObservableCollection<LibroProtocolo> Libros { get; } = new();
        public ObservableCollection<Escritura> Escrituras { get; } = new();
        public ObservableCollection<PaginaVista> Paginas { get; } = new();
        public ObservableCollection<PerfilImpresion> Perfiles { get; } = new();
        // Filtros por etiqueta para la lista de escrituras
        public ObservableCollection<FiltroEtiqueta> FiltrosEtiqueta { get; } = new();

        public MainViewModel()
        {
            _temporizador = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _temporizador.Tick += (_, _) => { _temporizador.Stop(); ActualizarVistaPrevia(); };
        }

        public LibroProtocolo? LibroActual
        {
            get => _libroActual;
            // The reload task is discarded, so the setter returns before the list is filled.
            set { if (Set(ref _libroActual, value)) _ = CargarEscriturasAsync(); }
        }

        public Escritura? Seleccionada
        {
            get => _seleccionada;
            // Clearing the selection leaves the open deed open; only a non-null deed is opened.
            set { if (Set(ref _seleccionada, value) && value is not null) _ = AbrirAsync(value); }
        }

        public Escritura? Actual
        {
            get => _actual;
            private set
            {
                // Texto and HayEscritura are derived from Actual, so they are notified here along
                // with a new preview.
                if (Set(ref _actual, value))
                {
                    OnPropertyChanged(nameof(Texto));
                    OnPropertyChanged(nameof(HayEscritura));
                    ProgramarVistaPrevia();
                }
            }
        }

        public bool HayEscritura => Actual is not null;

        public string Texto
        {
            get => Actual?.Texto ?? "";
            set
            {
                // The equality check keeps a binding that writes back the same text from marking
                // the deed modified.
                if (Actual is null || Actual.Texto == value) return;
                Actual.Texto = value;
                OnPropertyChanged(nameof(Texto));
                Modificada = true;
                ProgramarVistaPrevia();
            }
        }

        public bool Modificada
        {
            get => _modificada;
            // Set reports a change only on a real flip, so later edits while already modified do
            // not reset the countdown. The countdown therefore runs from the first unsaved edit.
            set { if (Set(ref _modificada, value)) { if (value) IniciarAutoguardado(); else DetenerAutoguardado(); } }
        }

        public string TextoAutoguardado => _autoguardando ? "Guardando…" : $"Autoguardado en {_restante / 60}:{_restante % 60:00}";

        /// <summary>Cuenta regresiva visible; al llegar a cero guarda el documento en silencio.</summary>
        private void IniciarAutoguardado()
        {
            // Every start restarts the count from the full 60 seconds.
            _restante = SegundosAutoguardado;
            OnPropertyChanged(nameof(TextoAutoguardado));
            if (_relojAutoguardado is null)
            {
                _relojAutoguardado = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _relojAutoguardado.Tick += async (_, _) => await TicAutoguardadoAsync();
            }
            _relojAutoguardado.Start();
        }
        private void DetenerAutoguardado() => _relojAutoguardado?.Stop();

        private async Task TicAutoguardadoAsync()
        {
            // With nothing left to save the timer stops itself. While a save is in progress the
            // tick is skipped without counting.
            if (!Modificada || Actual is null || _autoguardando) { if (!Modificada || Actual is null) DetenerAutoguardado(); return; }
            _restante--;
            OnPropertyChanged(nameof(TextoAutoguardado));
            // At one tick per second the save starts on the 60th tick after the countdown began.
            if (_restante > 0) return;
            _autoguardando = true; OnPropertyChanged(nameof(TextoAutoguardado));
            // A successful GuardarAsync clears Modificada, which stops the timer. On failure
            // Modificada stays true, so the still-running timer counts down again from 60.
            try { await GuardarAsync(); Estado = $"Escritura N.° {Actual?.Numero} autoguardada ({DateTime.Now:t})"; }
            catch (Exception e) { Estado = "No se pudo autoguardar: " + e.Message; _restante = SegundosAutoguardado; }
            finally { _autoguardando = false; OnPropertyChanged(nameof(TextoAutoguardado)); }
        }
        public PerfilImpresion Perfil
        {
            get => _perfil;
            // Null is ignored, so Perfil always holds a profile.
            set { if (value is null) return; if (Set(ref _perfil, value)) ProgramarVistaPrevia(); }
        }
        private PerfilImpresion _perfil = new();

        public PosicionProtocolo Inicio
        {
            get => _inicio;
            set { if (Set(ref _inicio, value)) ProgramarVistaPrevia(); }
        }
        private PosicionProtocolo _inicio = new(1, Cara.Frente, 1);

        public bool TextoCorrido
        {
            get => _textoCorrido;
            set { if (Set(ref _textoCorrido, value)) ProgramarVistaPrevia(); }
        }
        private bool _textoCorrido = true;

        public ResultadoProceso? Resultado
        {
            get => _resultado;
            private set => Set(ref _resultado, value);
        }
        private ResultadoProceso? _resultado;

        public string Resumen { get => _resumen; set => Set(ref _resumen, value); }
        private string _resumen = "";

        public string Estado { get => _estado; set => Set(ref _estado, value); }
        private string _estado = "Listo";

        public double Zoom
        {
            get => _zoom;
            // Out-of-range values are clamped, so 3 is stored as 2.0 and 0.1 as 0.2.
            set => Set(ref _zoom, Math.Clamp(value, 0.2, 2.0));
        }
        private double _zoom = 0.6;

        public string Buscar
        {
            get => _buscar;
            // Every keystroke starts a reload; only the newest reload fills the list.
            set { if (Set(ref _buscar, value)) _ = CargarEscriturasAsync(); }
        }
        private string _buscar = "";

        /// <summary>
        /// Each field falls back on its own: the deed's font name and size win, and the profile
        /// supplies whichever is missing or applies when no deed is open.
        /// </summary>
        public FuenteSpec Fuente => new(Actual?.FuenteNombre ?? Perfil.FuenteNombre,
                                        Actual?.FuenteTamanoPt ?? Perfil.FuenteTamanoPt);

        /// <summary>
        /// Rebuilt from the current profile on every access.
        /// </summary>
        public GeometriaHoja Hoja => GeometriaHoja.DesdePerfil(Perfil);

        // ---------------------------------------------------------------- carga

        public async Task CargarAsync()
        {
            // Profiles are loaded before books, so a profile is already chosen when setting
            // LibroActual starts the deed reload.
            await CargarPerfilesAsync();
            Libros.Clear();
            foreach (var l in await Datos.LibrosAsync()) Libros.Add(l);
            // Prefers the first open book, then the first book; with no books it becomes null and
            // the list stays empty.
            LibroActual = Libros.FirstOrDefault(l => l.Estado == EstadoLibro.Abierto) ?? Libros.FirstOrDefault();
        }

        public async Task CargarPerfilesAsync(Guid? activo = null)
        {
            // If there is no protocol-paper profile, a default one is created in memory only.
            var lista = (await Datos.PerfilesAsync()) // solo papel de protocolo
                .Where(p => p.Tipo == TipoHoja.Protocolo).ToList();
            // This default profile lives only in memory and is not stored.
            if (lista.Count == 0) lista.Add(new PerfilImpresion { Predeterminado = true });
            Perfiles.Clear();
            foreach (var p in lista) Perfiles.Add(p);
            // The choice order is the requested id, then the profile flagged as default, then the
            // first one. The list is never empty here, so lista[0] exists.
            Perfil = lista.FirstOrDefault(p => p.Id == activo) ?? lista.FirstOrDefault(p => p.Predeterminado) ?? lista[0];
            // Forces bindings to re-read Perfil even when the same instance was chosen and the
            // setter raised nothing.
            OnPropertyChanged(nameof(Perfil));
            ProgramarVistaPrevia();
        }

        public async Task RecargarLibrosAsync(Guid? seleccionar = null)
        {
            var id = seleccionar ?? LibroActual?.Id;
            Libros.Clear();
            foreach (var l in await Datos.LibrosAsync()) Libros.Add(l);
            // Clearing the field first makes the setter see a change even when the same book
            // object is chosen again, so the deeds are reloaded.
            _libroActual = null;
            LibroActual = Libros.FirstOrDefault(l => l.Id == id) ?? Libros.FirstOrDefault();
        }

        public async Task CargarEscriturasAsync(Guid? seleccionar = null)
        {
            var carga = ++_cargas;
            // The list is emptied at once, before any await.
            Escrituras.Clear();
            if (LibroActual is null) return;
            await RefrescarFiltrosAsync();
            var activas = FiltrosEtiqueta.Where(f => f.Activa).Select(f => f.Nombre).ToList();
            var escrituras = await Datos.EscriturasAsync(LibroActual.Id);
            // A reload started while this one awaited (typing, a save, a filter) fills the list
            // alone, so overlapping reloads neither duplicate deeds nor mix their filters.
            if (carga != _cargas) return;
            // The open deed keeps its own object in the list, so reselecting it shows its edits.
            foreach (var e in escrituras.Select(d => d.Id == Actual?.Id ? Actual : d))
            {
                // La escritura debe llevar TODAS las etiquetas activas (intersección)
                if (activas.Any(a => !EtiquetasUtil.Tiene(e.Etiquetas, a))) continue;
                // Search matching runs after the tag filter and stores the match details on the
                // deed for display.
                if (!Busqueda.Coincide(e, Buscar, out var coincidencia)) continue;
                e.Coincidencia = coincidencia; Escrituras.Add(e);
            }
            // The selection is set without the setter, so nothing reopens. If the deed was
            // filtered out, the selection becomes null.
            if (seleccionar is { } id) { _seleccionada = Escrituras.FirstOrDefault(e => e.Id == id); OnPropertyChanged(nameof(Seleccionada)); }
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Buscar)) partes.Add("«" + Buscar.Trim() + "»");
            if (activas.Count > 0) partes.Add("etiquetas: " + string.Join(", ", activas));
            // With a search and tags active the status reads, for example, "Libro 3: 2
            // resultado(s) para «x» + etiquetas: a, b".
            Estado = partes.Count == 0 ? $"Libro {LibroActual.Numero}: {Escrituras.Count} escritura(s)"
                                       : $"Libro {LibroActual.Numero}: {Escrituras.Count} resultado(s) para {string.Join(" + ", partes)}";
        }

        // ---------------------------------------------------------------------- etiquetas

        /// <summary>Etiquetas existentes en la base (texto para el editor).</summary>
        public IReadOnlyList<string> TodasEtiquetas => FiltrosEtiqueta.Select(f => f.Nombre).ToList();
        /// <summary>Hay al menos una etiqueta disponible (controla la barra de filtros).</summary>
        public bool HayEtiquetas => FiltrosEtiqueta.Count > 0;

        private async Task RefrescarFiltrosAsync()
        {
            var nombres = await Datos.EtiquetasAsync();
            // Same names in the same order keep the existing filter objects and their Activa flags
            // untouched.
            if (nombres.SequenceEqual(FiltrosEtiqueta.Select(f => f.Nombre))) return;
            // When the names change, active filters are carried over by case-insensitive name and
            // tags that no longer exist are dropped.
            var activas = FiltrosEtiqueta.Where(f => f.Activa).Select(f => f.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
            FiltrosEtiqueta.Clear();
            foreach (var n in nombres) FiltrosEtiqueta.Add(new FiltroEtiqueta(n) { Activa = activas.Contains(n) });
            OnPropertyChanged(nameof(HayEtiquetas));
        }

        public async Task AlternarFiltroAsync(FiltroEtiqueta filtro)
        {
            filtro.Activa = !filtro.Activa;
            await CargarEscriturasAsync(Seleccionada?.Id);
        }

        public async Task QuitarFiltrosAsync()
        {
            foreach (var f in FiltrosEtiqueta) f.Activa = false;
            await CargarEscriturasAsync(Seleccionada?.Id);
        }

        /// <summary>
        /// Aplica cambios de etiquetas en la base sin tocar el texto ni marcar la
        /// escritura como modificada (no perturba a otra escritura en edición).
        /// </summary>
        public async Task CambiarEtiquetasAsync(Escritura e, IEnumerable<string> poner, IEnumerable<string> quitar)
        {
            var lista = EtiquetasUtil.Separar(e.Etiquetas);
            // Removal ignores case; the added tags are then appended and joined into the stored
            // string.
            lista.RemoveAll(x => quitar.Contains(x, StringComparer.OrdinalIgnoreCase));
            lista.AddRange(poner);
            var nuevo = EtiquetasUtil.Unir(lista);
            e.Etiquetas = nuevo;
            // The list item and the open deed may be different objects with the same id, so the
            // open copy gets the new tags too. Modificada is not touched.
            if (Actual?.Id == e.Id) Actual!.Etiquetas = nuevo;
            await Datos.FijarEtiquetasAsync(e.Id, nuevo);
            await CargarEscriturasAsync(Seleccionada?.Id ?? Actual?.Id);
            // The stored string separates tags with ';', shown to the user as commas.
            Estado = string.IsNullOrEmpty(nuevo)
                ? $"Escritura N.° {e.Numero}: sin etiquetas"
                : $"Escritura N.° {e.Numero}: {nuevo.Replace(";", ", ")}";
        }

        private async Task AbrirAsync(Escritura e)
        {
            // Reselecting the open deed does nothing, so its edits are kept.
            if (Actual?.Id == e.Id) return;
            if (Modificada && Actual is not null)
            {
                // The selector discards this task, so a failed save is shown here. The open deed
                // stays open with its edits, and the list selection is cleared so a new click retries.
                try { await Datos.GuardarAsync(Actual); }
                catch (Exception ex)
                {
                    Estado = $"No se pudo guardar la escritura N.° {Actual.Numero}: {ex.Message}";
                    _seleccionada = null; OnPropertyChanged(nameof(Seleccionada));
                    return;
                }
                // Cleared only after a successful save, which also stops the countdown.
                Modificada = false;
            }
            // A saved start position is reused only when folio, side and line are all stored.
            // Otherwise the data layer supplies the next position, using the profile's lines per
            // side.
            Inicio = e.FolioInicio is { } f && e.CaraInicio is { } c && e.RenglonInicio is { } r
                ? new PosicionProtocolo(f, c, r)
                : await Datos.SiguientePosicionAsync(e.LibroId, Perfil.RenglonesPorCara, e.Id);
            // Inicio is set first; both setters schedule the preview, and the debounce merges them
            // into one build.
            Actual = e;
            Modificada = false;
        }

        // ------------------------------------------------------------ acciones

        public async Task NuevaAsync(string texto = "")
        {
            if (LibroActual is null) { Estado = "Primero cree un libro de protocolo."; return; }
            // A failing save throws out of here, so no new deed is created.
            if (Modificada && Actual is not null) await GuardarAsync();
            var e = new Escritura
            {
                LibroId = LibroActual.Id,
                Numero = await Datos.SiguienteNumeroAsync(LibroActual.Id),
                Fecha = DateTime.Now,
                FuenteNombre = Perfil.FuenteNombre,
                FuenteTamanoPt = Perfil.FuenteTamanoPt,
                Texto = texto
            };
            Inicio = await Datos.SiguientePosicionAsync(LibroActual.Id, Perfil.RenglonesPorCara);
            // The new deed is not in the list until saved, so the selection is cleared without
            // reopening anything.
            _seleccionada = null;
            OnPropertyChanged(nameof(Seleccionada));
            Actual = e;
            // Marked modified so the autosave countdown starts and the new deed gets stored.
            Modificada = true;
            Estado = $"Nueva escritura N.° {e.Numero} — empieza en {Inicio}";
        }

        public async Task GuardarAsync()
        {
            if (Actual is null) return;
            await Datos.GuardarAsync(Actual);
            Modificada = false;
            // Reloads the list and reselects the saved deed by id.
            await CargarEscriturasAsync(Actual.Id);
            Estado = $"Escritura N.° {Actual.Numero} guardada ({DateTime.Now:t})";
        }

        public async Task EliminarAsync()
        {
            if (Actual is null) return;
            await Datos.EliminarEscrituraAsync(Actual.Id);
            Actual = null;
            Modificada = false;
            await CargarEscriturasAsync();
        }

        // Elimina una escritura. Si es la que se está editando, descarta el
        // borrador (no lo guarda) porque deja de existir.
        public async Task EliminarEscrituraAsync(Escritura e)
        {
            // The open deed's edits are discarded, and clearing Modificada stops the countdown.
            if (Actual?.Id == e.Id) { Actual = null; Modificada = false; }
            await Datos.EliminarEscrituraAsync(e.Id);
            _seleccionada = null;
            OnPropertyChanged(nameof(Seleccionada));
            // If the deleted deed was the open one, Actual is now null and nothing is reselected.
            await CargarEscriturasAsync(Actual?.Id);
            Estado = $"Escritura N.° {e.Numero} eliminada.";
        }

        public void RefrescarActual()
        {
            // Para que el TextBox vuelva a leer el modelo tras un cambio masivo
            var t = _actual;
            // Setting null and then the same object raises two notifications, so bindings re-read
            // even though the instance did not change.
            _actual = null; OnPropertyChanged(nameof(Actual));
            _actual = t; OnPropertyChanged(nameof(Actual));
            OnPropertyChanged(nameof(Texto));
            ProgramarVistaPrevia();
        }

        public async Task EnviarAProtocoloAsync(PosicionProtocolo inicio, FuenteSpec fuente, bool corrido)
        {
            if (Actual is null) return;
            Actual.FuenteNombre = fuente.Nombre;
            Actual.FuenteTamanoPt = fuente.TamanoPt;
            // Backing fields are written directly so the setters schedule no extra previews; the
            // preview is built synchronously just below.
            _textoCorrido = corrido; OnPropertyChanged(nameof(TextoCorrido));
            _inicio = inicio; OnPropertyChanged(nameof(Inicio));
            ActualizarVistaPrevia();
            // A null result means the sheet was invalid or the engine failed, so nothing is
            // stored.
            if (Resultado is null) return;
            Actual.FolioInicio = Resultado.Inicio.Folio;
            Actual.CaraInicio = Resultado.Inicio.Cara;
            Actual.RenglonInicio = Resultado.Inicio.Renglon;
            Actual.FolioFin = Resultado.Fin.Folio;
            Actual.CaraFin = Resultado.Fin.Cara;
            Actual.RenglonFin = Resultado.Fin.Renglon;
            // Only a draft becomes processed; every other state is kept.
            if (Actual.Estado == EstadoEscritura.Borrador) Actual.Estado = EstadoEscritura.Procesada;
            await GuardarAsync();
        }

        // ----------------------------------------------------------- vista previa

        public void ProgramarVistaPrevia()
        {
            // Stop followed by Start restarts the full interval.
            _temporizador.Stop();
            _temporizador.Start();
        }

        public void ActualizarVistaPrevia()
        {
            Paginas.Clear();
            // Cleared first, so every early exit below leaves no stale result.
            Resultado = null;
            if (Actual is null) { Resumen = ""; return; }

            var hoja = Hoja;
            var errores = hoja.Validar();
            // An invalid sheet shows its errors as the summary and produces no pages.
            if (errores.Count > 0) { Resumen = string.Join(" ", errores); return; }

            // The start line is kept within the side, so 0 becomes 1 and 40 on a 30-line side
            // becomes 30. Folios below 1 become 1.
            var inicio = Math.Clamp(Inicio.Renglon, 1, hoja.RenglonesPorCara);
            var op = new OpcionesProceso
            {
                CaraInicio = Inicio.Cara,
                RenglonInicio = inicio,
                FolioInicio = Math.Max(1, Inicio.Folio),
                TextoCorrido = TextoCorrido,
                Justificar = Perfil.Justificar,
                Relleno = Perfil.Relleno
            };
            try
            {
                // Any exception ends up in the summary, and Resultado stays null.
                var resultado = Servicios.Motor.Procesar(Actual.Texto, hoja, Fuente, op);
                Resultado = resultado;
                var render = OpcionesRender.VistaPrevia(Perfil.Relleno);
                // Page titles are numbered from 1, as in "1. title".
                var n = 1;
                foreach (var pagina in resultado.Paginas)
                    Paginas.Add(CrearVista($"{n++}. {pagina.Titulo}", pagina, hoja, render));
                Resumen = $"{resultado.CarasUtilizadas} cara(s) · {resultado.HojasUtilizadas} hoja(s) de protocolo · " +
                          $"de {resultado.Inicio} a {resultado.Fin} · siguiente: {resultado.Siguiente}";
            }
            catch (Exception e)
            {
                Resumen = "No se pudo armar la vista previa: " + e.Message;
            }
        }

        public PaginaVista CrearVista(string titulo, PaginaProtocolo p, GeometriaHoja hoja, OpcionesRender op)
        {
            var imagen = new DrawingImage(Servicios.Render.Dibujar(p, hoja, Fuente, op).Drawing);
            // A frozen WPF image is immutable and needs no change tracking.
            imagen.Freeze();
            // The paper size in millimetres is converted to device-independent pixels for display.
            return new PaginaVista(titulo, imagen, Unidades.MmADip(hoja.PapelAnchoMm), Unidades.MmADip(hoja.PapelAltoMm));
        }
    }
}

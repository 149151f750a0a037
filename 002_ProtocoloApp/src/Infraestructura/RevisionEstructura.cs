/*
 * Keeps a local JSON record of the installation and checks one deed (Escritura) against its volume
 * and the other deeds in it. Registrar loads the stored record through Leer. If there is none, it
 * builds a new one, appends the running version when it differs from the last one recorded, and
 * rewrites the file, swallowing every error. RevisionEstructura turns folio, side and line into
 * comparable positions (Orden) and next positions (Despues), and splits months into fortnights.
 * Revisar gathers Diferencia entries from these; some carry an action that edits the deed in place
 * only when the caller invokes it.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Protocolo.Core.Dominio;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Registro local de la instalación: cuándo se instaló por primera vez, en
/// qué equipo y qué versiones se han usado.
/// </summary>
public static class RegistroInstalacion
{
    /// <summary>
    /// The path is rebuilt from RutasApp.CarpetaDatos on every access.
    /// </summary>
    private static string Archivo =>
        Path.Combine(RutasApp.CarpetaDatos, "instalacion.json");

    /// <summary>
    /// Used only for writing, to get indented output; reading uses default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// ToString(3) keeps major.minor.build; "?" appears when the assembly carries no version.
    /// </summary>
    public static string VersionActual =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Llámese al arrancar. Ve lo que hay guardado, le mete la versión actual
    /// si es nueva, y lo escribe. No revienta nunca: el registro es un extra,
    /// y un programa que no abre por esto no sirve de nada.
    /// </summary>
    public static void Registrar()
    {
        // Any failure here, from file access to serialization, is caught below so startup goes on.
        try
        {
            string baseDatos = Path.Combine(RutasApp.CarpetaDatos, "protocolo.db");
            bool hayBase = File.Exists(baseDatos);
            // Leer returns null both for a missing file and for an unreadable one. In either case
            // a new record is built. When the database file exists, its creation time becomes the
            // first-install date, marked as approximate; otherwise the current time is used and
            // treated as exact.
            DatosInstalacion d = Leer() ?? new DatosInstalacion
            {
                PrimeraInstalacion = hayBase
                    ? File.GetCreationTime(baseDatos)
                    : DateTime.Now,
                FechaAproximada = hayBase,
                Equipo = Environment.MachineName
            };

            // Appends only when the last entry differs. Repeated starts on one version add
            // nothing, but returning to an earlier version adds it again: with [1.0.0, 1.1.0] and
            // 1.0.0 running, 1.0.0 is appended.
            if (d.Versiones.LastOrDefault()?.Version != VersionActual)
                d.Versiones.Add(new VersionInstalada(VersionActual, DateTime.Now));

            // The folder must exist first, since WriteAllText does not create directories.
            Directory.CreateDirectory(RutasApp.CarpetaDatos);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(d, Json));
        }
        catch { }
    }

    public static DatosInstalacion? Leer()
    {
        try
        {
            // Null means no record. Read or JSON errors also become null through the catch, and
            // JSON content of null deserializes to null too.
            return File.Exists(Archivo)
                ? JsonSerializer.Deserialize<DatosInstalacion>(File.ReadAllText(Archivo))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Fecha de creación de la carpeta del programa en los datos locales del
    /// usuario, o null si no existe.
    /// </summary>
    public static DateTime? InstalacionDelPrograma()
    {
        try
        {
            // The creation time of this fixed folder under LocalApplicationData is what this
            // method reports as the program's install date.
            string carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NuevoProtocolo");
            return Directory.Exists(carpeta) ? Directory.GetCreationTime(carpeta) : null;
        }
        catch { return null; }
    }
}

/// <summary>
/// Revisa una escritura contra su tomo y las demás escrituras del tomo, y
/// devuelve las diferencias encontradas; algunas traen su corrección.
/// </summary>
public static class RevisionEstructura
{
    /// <summary>
    /// Readable position text used in the Diferencia messages below.
    /// </summary>
    public static string Posicion(int folio, Cara cara, int renglon) =>
        $"folio {folio} {(cara == Cara.Frente ? "frente" : "vuelto")}, renglón {renglon}";

    private static int Orden(int folio, Cara cara, int renglon) =>
        (folio * 2 + (int)cara) * 1000 + renglon;

    /// <summary>
    /// El renglón que sigue: al pasar el último de la cara se cambia de cara,
    /// y al pasar el vuelto se cambia de folio.
    /// </summary>
    public static (int Folio, Cara Cara, int Renglon) Despues(int folio, Cara cara, int renglon, int renglonesPorCara)
    {
        // With 25 lines per side, (4, Vuelto, 25) becomes (5, Frente, 1) and (4, Frente, 25)
        // becomes (4, Vuelto, 1). A renglon already above the limit also wraps to 1.
        renglon++;
        if (renglon > renglonesPorCara)
        {
            renglon = 1;
            if (cara == Cara.Frente)
            {
                cara = Cara.Vuelto;
            }
            else
            {
                cara = Cara.Frente;
                folio++;
            }
        }
        return (folio, cara, renglon);
    }

    public static (DateTime Inicio, DateTime Fin) Quincena(DateTime fecha)
    {
        // The time of day is dropped. Days 1–15 form the first half; 16 through the month's last
        // day form the second, so 20 February 2024 gives 16 to 29 February.
        DateTime dia = fecha.Date;
        if (dia.Day > 15)
            return (new DateTime(dia.Year, dia.Month, 16),
                    new DateTime(dia.Year, dia.Month, DateTime.DaysInMonth(dia.Year, dia.Month)));
        return (new DateTime(dia.Year, dia.Month, 1), new DateTime(dia.Year, dia.Month, 15));
    }

    public static string NombreQuincena(DateTime fecha)
    {
        var (inicio, fin) = Quincena(fecha);
        // A fixed es-CR culture gives Spanish month names whatever the thread culture. The
        // Primera/Segunda choice relies on Quincena starting only on day 1 or 16.
        string mes = inicio.ToString("MMMM yyyy", new CultureInfo("es-CR"));
        return $"{(inicio.Day == 1 ? "Primera" : "Segunda")} quincena de {mes} ({inicio:dd/MM} al {fin:dd/MM})";
    }

    public static List<Diferencia> Revisar(Escritura e, LibroProtocolo libro, IReadOnlyList<Escritura> delTomo, int renglonesPorCara)
    {
        var lista = new List<Diferencia>();
        // Leaves out the deed itself by Id and any deleted ones. Anterior is the nearest lower
        // number, siguiente the nearest higher, and ultima the highest among the others.
        var otras = delTomo.Where(x => x.Id != e.Id && !x.Eliminado).ToList();
        Escritura? anterior = otras.Where(x => x.Numero < e.Numero).OrderByDescending(x => x.Numero).FirstOrDefault();
        Escritura? siguiente = otras.Where(x => x.Numero > e.Numero).OrderBy(x => x.Numero).FirstOrDefault();
        Escritura? ultima = otras.OrderByDescending(x => x.Numero).FirstOrDefault();

        if (string.IsNullOrWhiteSpace(e.Otorgantes))
            lista.Add(new Diferencia("Clientes", "Otorgantes", "(vacío)",
                "Nombre y cédula de cada otorgante (obligatorio en el índice)", null));

        // A closed volume is flagged only when this deed has no higher-numbered neighbour.
        if (libro.Estado == EstadoLibro.Cerrado && siguiente == null)
            lista.Add(new Diferencia("Tomos", "Estado del tomo", "Cerrado",
                $"Abierto (la escritura está en el tomo {libro.Numero}, que ya se cerró)", null));

        // Both volume date checks compare dates without time and are skipped when the volume date
        // is null.
        if (libro.FechaApertura is DateTime apertura && e.Fecha.Date < apertura.Date)
            lista.Add(new Diferencia("Tomos", "Fecha de apertura", $"{apertura:dd/MM/yyyy}",
                $"Anterior o igual a la fecha de la escritura ({e.Fecha:dd/MM/yyyy})", null));

        if (libro.FechaVencimiento is DateTime vencimiento && e.Fecha.Date > vencimiento.Date)
            lista.Add(new Diferencia("Tomos", "Fecha de vencimiento", $"{vencimiento:dd/MM/yyyy}",
                $"Posterior a la fecha de la escritura ({e.Fecha:dd/MM/yyyy})", null));

        // The folio checks run only when all three start parts are set. Each neighbour check also
        // needs that neighbour's full end or start.
        if (e.FolioInicio is int folioIni && e.CaraInicio is Cara caraIni && e.RenglonInicio is int renglonIni)
        {
            if (anterior?.FolioFin is int folioAnt && anterior.CaraFin is Cara caraAnt && anterior.RenglonFin is int renglonAnt)
            {
                // The expected start is the line right after the previous deed's end; the fix
                // writes all three start fields.
                var esperado = Despues(folioAnt, caraAnt, renglonAnt, renglonesPorCara);
                if (esperado != (folioIni, caraIni, renglonIni))
                    lista.Add(new Diferencia("Folios", "Inicio", Posicion(folioIni, caraIni, renglonIni),
                        $"{Posicion(esperado.Folio, esperado.Cara, esperado.Renglon)} (la N.° {anterior.Numero} termina en {Posicion(folioAnt, caraAnt, renglonAnt)})",
                        () =>
                        {
                            e.FolioInicio = esperado.Folio;
                            e.CaraInicio = esperado.Cara;
                            e.RenglonInicio = esperado.Renglon;
                        }));
            }

            // The folio number is compared directly with the volume's sheet count.
            if (folioIni > libro.TotalHojas)
                lista.Add(new Diferencia("Folios", "Inicio", $"folio {folioIni}",
                    $"Máximo folio {libro.TotalHojas} (hojas del tomo {libro.Numero})", null));

            if (e.FolioFin is int folioFin && e.CaraFin is Cara caraFin && e.RenglonFin is int renglonFin)
            {
                // An end equal to the start is accepted, as for a deed on a single line.
                if (Orden(folioFin, caraFin, renglonFin) < Orden(folioIni, caraIni, renglonIni))
                    lista.Add(new Diferencia("Folios", "Final", Posicion(folioFin, caraFin, renglonFin),
                        "Después del inicio (" + Posicion(folioIni, caraIni, renglonIni) + ")", null));

                if (folioFin > libro.TotalHojas)
                    lista.Add(new Diferencia("Folios", "Final", $"folio {folioFin}",
                        $"Máximo folio {libro.TotalHojas} (hojas del tomo {libro.Numero})", null));

                // An overlap is reported when the next deed starts at or before this deed's end.
                if (siguiente?.FolioInicio is int folioSig && siguiente.CaraInicio is Cara caraSig && siguiente.RenglonInicio is int renglonSig
                    && Orden(folioSig, caraSig, renglonSig) <= Orden(folioFin, caraFin, renglonFin))
                    lista.Add(new Diferencia("Folios", "Final", Posicion(folioFin, caraFin, renglonFin),
                        $"Antes de {Posicion(folioSig, caraSig, renglonSig)}, donde empieza la N.° {siguiente.Numero} (se traslapan)", null));
            }
        }
        else if (e.Estado is EstadoEscritura.Impresa or EstadoEscritura.Firmada)
        {
            // Reached only when the start is incomplete.
            lista.Add(new Diferencia("Folios", "Inicio", "(sin folios)",
                "Una escritura impresa o firmada debe tener folios (Proceso de entrelineado)", null));
        }

        // The suggested number is one past the highest other deed, fixed when the entry is built.
        // With others 1 to 7 and e numbered 5, it suggests 8.
        if (otras.Any(x => x.Numero == e.Numero))
        {
            int libre = (ultima?.Numero ?? 0) + 1;
            lista.Add(new Diferencia("Escrituras", "Número", $"{e.Numero}",
                $"{libre} (el número {e.Numero} ya existe en el tomo {libro.Numero})",
                () => e.Numero = libre));
        }
        else if (anterior != null && siguiente == null && e.Numero != anterior.Numero + 1)
        {
            int esperado = anterior.Numero + 1;
            lista.Add(new Diferencia("Escrituras", "Número", $"{e.Numero}",
                $"{esperado} (la última del tomo es la N.° {anterior.Numero})",
                () => e.Numero = esperado));
        }

        // Unlike the volume checks, this compares full date and time. The fix copies the previous
        // deed's exact value.
        if (anterior != null && e.Fecha < anterior.Fecha)
        {
            DateTime fechaAnterior = anterior.Fecha;
            lista.Add(new Diferencia("Escrituras", "Fecha y hora", $"{e.Fecha:dd/MM/yyyy HH:mm}",
                $"Igual o posterior al {fechaAnterior:dd/MM/yyyy HH:mm} (escritura N.° {anterior.Numero})",
                () => e.Fecha = fechaAnterior));
        }

        if (siguiente != null && e.Fecha > siguiente.Fecha)
            lista.Add(new Diferencia("Escrituras", "Fecha y hora", $"{e.Fecha:dd/MM/yyyy HH:mm}",
                $"Igual o anterior al {siguiente.Fecha:dd/MM/yyyy HH:mm} (escritura N.° {siguiente.Numero})", null));

        if (string.IsNullOrWhiteSpace(e.Acto))
            lista.Add(new Diferencia("Escrituras", "Acto o contrato", "(vacío)",
                "Naturaleza del acto (obligatorio en el índice)", null));

        // A count of issued copies above zero needs a date for the last one.
        if (e.TestimoniosExpedidos > 0 && !e.FechaUltimoTestimonio.HasValue)
            lista.Add(new Diferencia("Testimonios", "Fecha del último testimonio", "(vacía)",
                $"Fecha en que se expidió el testimonio N.° {e.TestimoniosExpedidos}", null));

        if (e.FechaUltimoTestimonio is DateTime ultimoTestimonio && ultimoTestimonio.Date < e.Fecha.Date)
            lista.Add(new Diferencia("Testimonios", "Fecha del último testimonio", $"{ultimoTestimonio:dd/MM/yyyy}",
                $"Igual o posterior a la escritura ({e.Fecha:dd/MM/yyyy})", null));

        if (e.TestimoniosExpedidos > 0 && e.Estado == EstadoEscritura.NoPaso)
            lista.Add(new Diferencia("Testimonios", "Testimonios expedidos", $"{e.TestimoniosExpedidos}",
                "0 (la escritura está marcada como «No pasó»)", null));

        // The fix fills in today's date, not the deed's date.
        if (e.IndiceRemitido && !e.FechaRemisionIndice.HasValue)
            lista.Add(new Diferencia("Índices", "Fecha de remisión", "(vacía)",
                "Fecha en que se remitió el índice",
                () => e.FechaRemisionIndice = DateTime.Today));

        if (e.FechaRemisionIndice is DateTime remision && remision.Date < e.Fecha.Date)
            lista.Add(new Diferencia("Índices", "Fecha de remisión", $"{remision:dd/MM/yyyy}",
                $"Posterior a la escritura ({e.Fecha:dd/MM/yyyy})", null));

        // Flags a remitted deed when the previous deed, from an earlier fortnight by start date,
        // is still unremitted. Two deeds in the same fortnight are not flagged.
        if (e.IndiceRemitido && anterior != null && !anterior.IndiceRemitido
            && Quincena(anterior.Fecha).Inicio < Quincena(e.Fecha).Inicio)
            lista.Add(new Diferencia("Índices", "Remisión", "Esta escritura remitida",
                $"La N.° {anterior.Numero} ({NombreQuincena(anterior.Fecha)}) todavía no se marcó como remitida", null));

        // A new list on every call; no fix has run yet, the caller decides which actions to
        // invoke.
        return lista;
    }
}

using System.Globalization;
using System.IO;
using Protocolo.Core.Licencias;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Danada only when the licence file exists but cannot be read or parsed. With no file the trial
/// decides Vigente or Vencida.
/// </summary>
public enum EstadoLicencia { SinLicencia, Vigente, Vencida, Danada }

/// <summary>
/// Estado de la licencia del programa.
///
/// Sin licencia instalada el programa corre en modo prueba. El inicio de la
/// prueba se guarda en la carpeta del usuario y en el registro, y manda la
/// fecha mas antigua: borrar un archivo o atrasar la fecha del sistema no
/// la alarga.
/// </summary>
public sealed class ServicioLicencia
{
    /// <summary>
    /// Datos de contacto para renovar, visibles en el programa, en una sola
    /// cadena de lineas para poder mostrarla o copiarla de un solo.
    /// </summary>
    public const string ContactoRenovacion =
        "Soluciones Ejemplo SA" + "\n" +
        "Ing. Nombre Apellido" + "\n" +
        "Tel. / WhatsApp: (+000) 0000-0000" + "\n" +
        "contacto@soluciones.example" + "\n" +
        "www.soluciones.example";

    private readonly string _carpeta = RutasApp.CarpetaDatos;
    private string RutaLicencia => Path.Combine(_carpeta, "licencia.json");
    /// <summary>
    /// Holds the latest date ever seen. Hoy never returns a day earlier than this.
    /// </summary>
    private string RutaMarca => Path.Combine(_carpeta, "licencia.fecha");     // ultima fecha observada
    private string RutaInicioPrueba => Path.Combine(_carpeta, "prueba.inicio");

    // El inicio de la prueba se guarda tambien FUERA de la carpeta del
    // usuario, porque borrar eso es lo primero que se hace para volver a
    // empezar a contar los dias. El registro sobrevive a ese borrado.
    private const string ClaveRegistro = @"Software\AlteRia\NuevoProtocolo";
    private const string ValorInicioPrueba = "InicioPrueba";
    private const string FormatoFecha = "yyyy-MM-dd";

    public Licencia? Actual { get; private set; }
    public EstadoLicencia Estado { get; private set; } = EstadoLicencia.SinLicencia;
    public string? Error { get; private set; }

    /// <summary>
    /// Verdadero si esta apertura empezo la prueba (la primera vez, o se
    /// anulo a mano). Sirve para avisar de la prueba UNA sola vez: mostrar
    /// "tienes 30 dias" en cada apertura lo habria vuelto irritante.
    /// </summary>
    public bool PruebaRecienIniciada { get; private set; }

    /// <summary>Verdadero si el programa corre por la prueba gratis.</summary>
    public bool EnPrueba => Actual?.EsPrueba ?? false;

    /// <summary>
    /// Hoy, pero sin dejar que retroceda: se guarda la fecha mas reciente
    /// vista alguna vez y, si el reloj del equipo se devuelve, se usa esa.
    /// </summary>
    public DateTime Hoy
    {
        get
        {
            var reloj = DateTime.Today;
            try
            {
                // If the stored mark is later than the clock, the mark wins. For example, mark on
                // day 10 and clock turned back to day 3 gives day 10. A missing or unparsable mark
                // falls back to the clock.
                if (File.Exists(RutaMarca)
                    && DateTime.TryParseExact(File.ReadAllText(RutaMarca).Trim(), FormatoFecha,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var recordada)
                    && recordada > reloj)
                {
                    return recordada;   // el calendario mira hacia atras
                }
            }
            catch (IOException) { }
            return reloj;
        }
    }

    /// <summary>Lee la licencia instalada y la prueba del programa.</summary>
    public bool Verificar()
    {
        Actual = null;
        Error = null;
        // Read once so that every check in this call uses the same day.
        var hoy = Hoy;

        if (!File.Exists(RutaLicencia))
        {
            // Sin licencia: el modo PRUEBA. La fecha en que empezo se
            // guarda a la vez en la carpeta del usuario y en el registro,
            // y cuenta la mas antigua de las dos.
            Actual = Licencia.Prueba(InicioPrueba(hoy));
            // The mark is saved on every check, so a later clock rollback is caught against today.
            GuardarMarca(hoy);
            Estado = Actual.Vigente(hoy) ? EstadoLicencia.Vigente : EstadoLicencia.Vencida;
            return Estado == EstadoLicencia.Vigente;
        }

        try
        {
            Actual = Licencia.LeerCualquiera(File.ReadAllText(RutaLicencia), hoy);
        }
        catch (Exception ex) when (ex is LicenciaInvalidaException or IOException)
        {
            // Actual stays null here, so Resumen shows "Sin licencia" and EnPrueba is false.
            // Exceptions of other types propagate to the caller.
            Estado = EstadoLicencia.Danada;
            Error = ex.Message;
            return false;
        }

        // Reached only with a readable licence. A damaged file never advances the mark.
        GuardarMarca(hoy);
        Estado = Actual.Vigente(hoy) ? EstadoLicencia.Vigente : EstadoLicencia.Vencida;
        return Estado == EstadoLicencia.Vigente;
    }

    /// <summary>
    /// Guarda la licencia en la carpeta del usuario. La licencia se lee
    /// ANTES de tocar el archivo, asi un archivo malo no daña la licencia
    /// que ya estaba instalada.
    /// </summary>
    public Licencia Activar(string rutaArchivo)
    {
        string texto;
        // Any read failure becomes a LicenciaInvalidaException, so callers handle a single
        // exception type for bad input.
        try { texto = File.ReadAllText(rutaArchivo); }
        catch (Exception ex) { throw new LicenciaInvalidaException($"No se pudo leer el archivo: {ex.Message}"); }

        return ActivarTexto(texto);
    }

    /// <summary>Lee el contenido de una licencia, de cualquier plan, sin guardarlo.</summary>
    public Licencia Interpretar(string texto)
        => Licencia.LeerCualquiera(texto, Hoy);

    public Licencia ActivarTexto(string texto)
    {
        var hoy = Hoy;

        // Se lee de cualquier plan; una licencia vencida se rechaza.
        var nueva = Licencia.LeerCualquiera(texto, hoy);
        // Checked before anything is written, so an expired file leaves the installed licence
        // untouched.
        if (!nueva.Vigente(hoy))
        {
            throw new LicenciaInvalidaException(
                $"Esta licencia venció el {nueva.Vence:dd/MM/yyyy}. Solicite una nueva.");
        }

        Directory.CreateDirectory(_carpeta);
        // What is stored is the licence as re-serialised by AJson, not the text as received.
        File.WriteAllText(RutaLicencia, nueva.AJson());
        GuardarMarca(hoy);

        Actual = nueva;
        Estado = EstadoLicencia.Vigente;
        Error = null;
        return nueva;
    }

    /// <summary>Verdadero si hay una licencia instalada.</summary>
    public bool TieneLicenciaInstalada => File.Exists(RutaLicencia);

    /// <summary>
    /// Deroga la licencia. El programa vuelve a modo prueba: el periodo que
    /// queda NO se le regala de vuelta — el inicio de la prueba ya quedo
    /// registrado en <see cref="InicioPrueba"/>, asi que el tiempo invertido
    /// se descuenta igual.
    /// </summary>
    public bool Revocar()
    {
        // Se mueve en lugar de borrarse, asi el cliente puede restaurarla si
        // se revocó por error.
        if (File.Exists(RutaLicencia))
        {
            // The time in the name keeps earlier revoked copies from being overwritten.
            string copia = Path.Combine(_carpeta, $"licencia.revocada-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.Move(RutaLicencia, copia);
        }

        // Que revocar NO sea la puerta para volver a tener la prueba: si no
        // hay inicio recordado, se da por vencida.
        if (LeerFechaArchivo(RutaInicioPrueba) is null && LeerFechaRegistro() is null)
            GuardarInicioPrueba(Hoy.AddDays(-31));

        // With no licence file, Verificar takes the trial branch. The flag it may set is cleared
        // next, so revoking never shows the first-trial notice.
        bool v = Verificar();
        PruebaRecienIniciada = false;
        return v;
    }

    /// <summary>Texto corto para mostrar en pantalla.</summary>
    public string Resumen()
    {
        if (Actual == null)
            return "Sin licencia";

        string cliente = string.IsNullOrWhiteSpace(Actual.Cliente) ? "" : Actual.Cliente + " · ";

        if (Actual.EsIlimitada)
            return cliente + "Licencia ilimitada";

        // A null remaining count shows as 0 days.
        int d = Actual.DiasRestantes(Hoy) ?? 0;
        // Singular only for exactly 1: "quedan 1 día", "quedan 0 días".
        string quedan = $"quedan {d} día{(d == 1 ? "" : "s")}";

        return !Actual.EsPrueba
            ? $"{cliente}Licencia {Actual.NombrePlan} · vence {Actual.Vence:dd/MM/yyyy} ({quedan})"
            : $"Prueba gratis · {quedan} (hasta {Actual.Vence:dd/MM/yyyy})";
    }

    /// <summary>
    /// Cuando empezo la prueba, pensando en no regalarla: se mira la fecha
    /// guardada en la carpeta del usuario y la del registro, y manda la
    /// MAS ANTIGUA — asi borrar un archivo no alarga los dias.
    /// Si no queda ninguna copia, la prueba arranca hoy y se recuerda.
    /// </summary>
    private DateTime InicioPrueba(DateTime hoy)
    {
        var copias = new List<DateTime>();
        if (LeerFechaArchivo(RutaInicioPrueba) is { } enCarpeta)
            copias.Add(enCarpeta);
        if (LeerFechaRegistro() is { } enRegistro)
            copias.Add(enRegistro);

        // The earliest copy wins. For example, folder on day 20 and registry on day 5 gives day 5.
        // With neither copy, today, and the trial counts as just started.
        var inicio = copias.Count > 0 ? copias.Min() : hoy;
        PruebaRecienIniciada = copias.Count == 0;

        // Writing the chosen start back restores whichever copy had been deleted.
        GuardarInicioPrueba(inicio);
        return inicio;
    }

    private void GuardarInicioPrueba(DateTime inicio)
    {
        // A failed file write is ignored, and the registry copy is still attempted below.
        try
        {
            Directory.CreateDirectory(_carpeta);
            File.WriteAllText(RutaInicioPrueba, inicio.ToString(FormatoFecha, CultureInfo.InvariantCulture));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // Y en el registro, que es donde mas cuesta llegar.
        try
        {
#pragma warning disable CA1416 // Registry es exclusivo de Windows y aqui esta resguardado
            using var clave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClaveRegistro);
            clave?.SetValue(ValorInicioPrueba, inicio.ToString(FormatoFecha, CultureInfo.InvariantCulture));
#pragma warning restore CA1416
        }
        catch (Exception) { }
    }

    private static DateTime? LeerFechaArchivo(string ruta)
    {
        try
        {
            if (File.Exists(ruta)
                && DateTime.TryParseExact(File.ReadAllText(ruta).Trim(), FormatoFecha,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                // Only the date part is kept, so starts compare by day.
                return fecha.Date;
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        return null;
    }

    private static DateTime? LeerFechaRegistro()
    {
        try
        {
#pragma warning disable CA1416 // exclusivo de Windows, aqui resguardado
            using var clave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClaveRegistro);
            var texto = clave?.GetValue(ValorInicioPrueba) as string;
#pragma warning restore CA1416
            if (texto != null
                && DateTime.TryParseExact(texto, FormatoFecha,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                return fecha.Date;
            }
        }
        catch (Exception) { return null; }
        return null;
    }

    private void GuardarMarca(DateTime hoy)
    {
        try
        {
            Directory.CreateDirectory(_carpeta);
            // Same format as Hoy parses. Any other format would make the mark unreadable and
            // ignored.
            File.WriteAllText(RutaMarca, hoy.ToString(FormatoFecha, CultureInfo.InvariantCulture));
        }
        catch (IOException) { }            // la marca es un seguro, no debe impedir arrancar
        catch (UnauthorizedAccessException) { }
    }
}

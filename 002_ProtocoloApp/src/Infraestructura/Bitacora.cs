using System.Text.Json;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Bitácora en disco de errores y trabajos de impresión.
///
/// Dos archivos JSONL (un objeto por línea) en la carpeta "bitacora" dentro de la
/// carpeta de datos de la app, con auto-recorte a los últimos 31 días.
///
/// Guarda el asunto del trabajo, el tipo, el perfil, la impresora, las caras,
/// el resultado y los mensajes de error.
/// </summary>
public static class Bitacora
{
    /// <summary>Carpeta de la bitácora dentro de la carpeta de datos de la app.</summary>
    private static string Carpeta => System.IO.Path.Combine(
        Protocolo.Core.Utilidades.RutasApp.CarpetaDatos, "bitacora");

    private static string ArchivoErrores => System.IO.Path.Combine(Carpeta, "errores.jsonl");
    private static string ArchivoImpresiones => System.IO.Path.Combine(Carpeta, "impresiones.jsonl");

    /// <summary>Historial retenido: últimos 31 días.</summary>
    public static readonly TimeSpan Conservar = TimeSpan.FromDays(31);

    /// <summary>
    /// One lock covers both files, so appends, trims and reads never overlap within this process.
    /// </summary>
    private static readonly object Candado = new object();

    /// <summary>Registra un error (excepción con su pila). No lanza nunca.</summary>
    public static void Error(string donde, Exception ex) =>
        Agregar(ArchivoErrores, new RegistroError(
            DateTime.Now, donde, ex.Message, $"{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}".Trim()));

    /// <summary>Registra un error descrito solo con mensaje (no lanza pila).</summary>
    public static void Error(string donde, string mensaje) =>
        Agregar(ArchivoErrores, new RegistroError(DateTime.Now, donde, mensaje, ""));

    /// <summary>Registra un trabajo de impresión (esté o no la impresora conectada).</summary>
    public static void Impresion(string trabajo, string tipo, string perfil, string impresora, int caras,
        bool exito, string error = "") =>
        Agregar(ArchivoImpresiones, new RegistroImpresion(
            DateTime.Now, trabajo, tipo, perfil,
            string.IsNullOrWhiteSpace(impresora) ? "(predeterminada de Windows)" : impresora,
            caras, exito, error));

    public static List<RegistroError> Errores() => Leer<RegistroError>(ArchivoErrores);
    public static List<RegistroImpresion> Impresiones() => Leer<RegistroImpresion>(ArchivoImpresiones);

    private static void Agregar<T>(string archivo, T registro)
    {
        // Any I/O or serialization failure is swallowed and that entry is silently lost.
        try
        {
            lock (Candado)
            {
                System.IO.Directory.CreateDirectory(Carpeta);
                System.IO.File.AppendAllText(archivo,
                    JsonSerializer.Serialize(registro) + System.Environment.NewLine);
                // Trimming runs on every append and reads the whole file each time.
                Recortar<T>(archivo);
            }
        }
        catch { /* la bitácora no debe romper el flujo */ }
    }

    /// <summary>Quita del archivo los registros más viejos que <see cref="Conservar"/>.</summary>
    private static void Recortar<T>(string archivo)
    {
        var lineas = System.IO.File.ReadAllLines(archivo);
        var limite = DateTime.Now - Conservar;
        // Lines whose date can't be read are kept, so a damaged line is never removed here. An
        // entry exactly 31 days old stays because the comparison is >=; at day 40 everything from
        // day 9 on remains.
        var frescas = lineas.Where(l => { var f = FechaDe(l); return f is null || f.Value >= limite; }).ToArray();
        if (frescas.Length != lineas.Length)
            System.IO.File.WriteAllLines(archivo, frescas);
    }

    /// <summary>Fecha del registro (campo "Fecha" del JSONL), o null si no se lee.</summary>
    private static DateTime? FechaDe(string linea)
    {
        try
        {
            using var doc = JsonDocument.Parse(linea);
            // A missing "Fecha" field or a value that isn't a date gives null, and the line is
            // kept.
            return doc.RootElement.TryGetProperty("Fecha", out var f) && f.TryGetDateTime(out var dt) ? dt : null;
        }
        catch { return null; }
    }

    private static List<T> Leer<T>(string archivo)
    {
        var lista = new List<T>();
        try
        {
            lock (Candado)
            {
                if (!System.IO.File.Exists(archivo)) return lista;
                // Reading also trims, so old entries drop even when nothing new is written.
                Recortar<T>(archivo);
                foreach (var linea in System.IO.File.ReadAllLines(archivo))
                {
                    try
                    {
                        // A damaged line is skipped and the rest are still returned.
                        var r = JsonSerializer.Deserialize<T>(linea);
                        if (r is not null) lista.Add(r);
                    }
                    catch { /* línea dañada: se salta */ }
                }
            }
        }
        catch { }
        // The file is in append order, so reversing puts the newest first. A missing or unreadable
        // file gives an empty list.
        lista.Reverse(); // los más recientes primero
        return lista;
    }
}

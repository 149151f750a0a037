using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Protocolo.Core.Utilidades;
using Protocolo.Data;
using Protocolo.Impresion;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Copias de seguridad: un .zip con la base de datos y el registro de la instalación en
/// «Backups» dentro de la carpeta raíz, más el driver de las impresoras y las órdenes para
/// restaurar el sistema. Cada intento, y cada restauración, queda en un historial guardado
/// en la carpeta de datos (fuera de lo que una restauración reemplaza).
/// </summary>
public static class ServicioBackup
{
    private static string ArchivoConfig => Path.Combine(RutasApp.CarpetaDatos, "backup.json");
    private static string ArchivoHistorial => Path.Combine(RutasApp.CarpetaDatos, "historial-backups.json");
    private const string EntradaBase = "Base de datos/protocolo.db";
    private const string EntradaInstalacion = "instalacion.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Candado = new();

    /// <summary>
    /// A local instance over the same database file, so the backup never starts the WPF services
    /// of <see cref="Servicios"/>.
    /// </summary>
    private static ServicioDatos Datos => new(ServicioDatos.RutaPredeterminada());

    /// <summary>La carpeta elegida si está disponible; si no, la carpeta de datos.</summary>
    public static string Raiz
    {
        get
        {
            var ruta = LeerConfig().Ruta;
            return !string.IsNullOrWhiteSpace(ruta) && Directory.Exists(ruta) ? ruta : RutasApp.CarpetaDatos;
        }
    }

    public static string CarpetaBackups => Path.Combine(Raiz, "Backups");

    public static void AsegurarCarpetas()
    {
        try { Directory.CreateDirectory(CarpetaBackups); }
        catch (Exception ex) { Bitacora.Error("Carpetas de backup", ex); }
    }

    public static ConfigBackup LeerConfig()
    {
        try
        {
            return File.Exists(ArchivoConfig)
                ? JsonSerializer.Deserialize<ConfigBackup>(File.ReadAllText(ArchivoConfig)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public static void GuardarConfig(ConfigBackup cfg)
    {
        lock (Candado)
        {
            Directory.CreateDirectory(RutasApp.CarpetaDatos);
            File.WriteAllText(ArchivoConfig, JsonSerializer.Serialize(cfg, Json));
        }
    }

    /// <summary>Intentos registrados, el más reciente primero. Nunca lanza.</summary>
    public static List<RegistroBackup> Historial()
    {
        try
        {
            lock (Candado)
                return File.Exists(ArchivoHistorial)
                    ? (JsonSerializer.Deserialize<List<RegistroBackup>>(File.ReadAllText(ArchivoHistorial)) ?? [])
                        .OrderByDescending(r => r.Fecha).ToList()
                    : [];
        }
        catch { return []; }
    }

    private static void Anotar(RegistroBackup r)
    {
        try
        {
            lock (Candado)
            {
                var lista = Historial();
                lista.Insert(0, r);
                Directory.CreateDirectory(RutasApp.CarpetaDatos);
                File.WriteAllText(ArchivoHistorial, JsonSerializer.Serialize(lista, Json));
            }
        }
        catch (Exception ex) { Bitacora.Error("Historial de backups", ex); }
    }

    /// <summary>Último backup correcto (las restauraciones no cuentan).</summary>
    public static RegistroBackup? UltimoExitoso() =>
        Historial().FirstOrDefault(r => r.Exito && r.Tipo != "Restauración");

    /// <summary>
    /// True when automatic backups are on and the latest scheduled moment (today's if it has
    /// passed, else yesterday's) came after the last automatic backup.
    /// </summary>
    public static bool HayPendiente(out DateTime programado)
    {
        var cfg = LeerConfig();
        programado = DateTime.Today + cfg.HoraDia;
        if (programado > DateTime.Now) programado = programado.AddDays(-1);
        return cfg.Automatico && programado > (cfg.UltimoAutomatico ?? DateTime.MinValue);
    }

    /// <summary>
    /// Crea el backup en segundo plano. No lanza nunca: un fallo vuelve como registro sin éxito.
    /// Any type other than "Manual" counts as the automatic backup of its scheduled moment.
    /// </summary>
    public static Task<RegistroBackup> CrearAsync(string tipo, IProgress<string> progreso)
    {
        // System.Printing needs the caller's (UI, STA) thread, so the default printer is read
        // here; without the Windows print system there is none.
        var predeterminada = "";
        try { predeterminada = ServicioImpresion.ImpresoraPredeterminada() ?? ""; } catch { }
        return Task.Run(() => Crear(tipo, progreso, predeterminada));
    }

    private static async Task<RegistroBackup> Crear(string tipo, IProgress<string> progreso, string predeterminada)
    {
        var fecha = DateTime.Now;
        var zip = "";
        RegistroBackup r;
        try
        {
            progreso.Report("Copiando la base de datos…");
            Directory.CreateDirectory(CarpetaBackups);
            zip = Path.Combine(CarpetaBackups, $"Backup {fecha:yyyy-MM-dd HH.mm.ss.fff}.zip");
            var temporal = Path.Combine(Path.GetTempPath(), $"np-{Guid.NewGuid():N}.db");
            try
            {
                Datos.RespaldarBase(temporal);
                using var archivo = ZipFile.Open(zip, ZipArchiveMode.Create);
                archivo.CreateEntryFromFile(temporal, EntradaBase);
                var instalacion = Path.Combine(RutasApp.CarpetaDatos, EntradaInstalacion);
                if (File.Exists(instalacion)) archivo.CreateEntryFromFile(instalacion, EntradaInstalacion);
            }
            finally { File.Delete(temporal); }

            // El driver y las órdenes de restauración acompañan al backup, pero su fallo no lo anula.
            progreso.Report("Respaldando el driver de la impresora…");
            try
            {
                var perfiles = await Datos.PerfilesAsync();
                var raiz = Raiz;
                DriverImpresora.Respaldar(perfiles.Select(p => string.IsNullOrWhiteSpace(p.Impresora) ? predeterminada : p.Impresora),
                    Path.Combine(raiz, "Driver"));
                File.WriteAllText(Path.Combine(raiz, "Comandos para restaurar el sistema.txt"),
                    ComandosRestauracion.Generar(perfiles, predeterminada, raiz));
            }
            catch (Exception ex) { Bitacora.Error("Backup del driver y órdenes de restauración", ex); }

            r = new RegistroBackup(fecha, tipo, zip, new FileInfo(zip).Length, true, "SHA-256 " + Hash(zip));
        }
        catch (Exception ex)
        {
            Bitacora.Error("Backup", ex);
            // A half-written zip is removed, so the newest .zip in Backups is always a whole one.
            try { File.Delete(zip); } catch { }
            r = new RegistroBackup(fecha, tipo, zip, 0, false, ex.Message);
        }

        if (tipo != "Manual")
        {
            try
            {
                var cfg = LeerConfig();
                cfg.UltimoAutomatico = fecha;
                GuardarConfig(cfg);
            }
            catch (Exception ex) { Bitacora.Error("Backup automático", ex); }
        }
        Anotar(r);
        progreso.Report(r.Exito ? "Backup creado." : "No se pudo crear el backup.");
        return r;
    }

    /// <summary>
    /// Reemplaza la base de datos (y el registro de la instalación) por los del backup. Queda en
    /// el historial como «Restauración», con éxito o sin él. La aplicación debe reiniciarse.
    /// </summary>
    public static RegistroBackup Restaurar(string archivo)
    {
        RegistroBackup r;
        var temporal = Path.Combine(Path.GetTempPath(), $"np-{Guid.NewGuid():N}.db");
        try
        {
            using (var zip = ZipFile.OpenRead(archivo))
            {
                var entrada = zip.GetEntry(EntradaBase)
                    ?? throw new InvalidDataException("El archivo no es un backup de Nuevo Protocolo.");
                entrada.ExtractToFile(temporal);
                Datos.RestaurarBase(temporal);
                zip.GetEntry(EntradaInstalacion)?.ExtractToFile(Path.Combine(RutasApp.CarpetaDatos, EntradaInstalacion), true);
            }
            r = new RegistroBackup(DateTime.Now, "Restauración", archivo, new FileInfo(archivo).Length, true, "SHA-256 " + Hash(archivo));
        }
        catch (Exception ex)
        {
            Bitacora.Error("Restaurar backup", ex);
            r = new RegistroBackup(DateTime.Now, "Restauración", archivo, 0, false, ex.Message);
        }
        finally { File.Delete(temporal); }
        Anotar(r);
        return r;
    }

    private static string Hash(string archivo)
    {
        using var s = File.OpenRead(archivo);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    /// <summary>El archivo tal cual si la ruta es completa; si no, el de la escritura bajo la raíz.</summary>
    public static string ResolverReferencia(string archivo, Guid escrituraId) =>
        Path.IsPathRooted(archivo) ? archivo : Path.Combine(Raiz, "Referencias", escrituraId.ToString(), archivo);

    public static string Fecha12(DateTime fecha) => fecha.ToString("dd/MM/yyyy hh:mm tt");

    public static string Hora12(TimeSpan hora) => DateTime.Today.Add(hora).ToString("hh:mm tt");

    public static string TextoUltimo(RegistroBackup r)
    {
        var dias = (DateTime.Today - r.Fecha.Date).Days;
        return $"{Fecha12(r.Fecha)} ({(dias == 0 ? "hoy" : dias == 1 ? "ayer" : $"hace {dias} días")})";
    }
}

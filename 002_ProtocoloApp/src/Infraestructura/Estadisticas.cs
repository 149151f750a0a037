using System.IO;
using System.Text.Json;

namespace Protocolo.App.Infraestructura;

/// <summary>Totales de un mes: hojas y caras del protocolo, caras de testimonio y entrelineado, calibraciones.</summary>
public sealed class MesImpresion
{
    public string Mes { get; set; } = "";
    public int HojasProtocolo { get; set; }
    public int CarasProtocolo { get; set; }
    public int TrabajosProtocolo { get; set; }
    public int CarasTestimonio { get; set; }
    public int CarasEntrelineado { get; set; }
    public int Calibraciones { get; set; }
}

/// <summary>
/// Conteo mensual de la impresión, separado por tipo de trabajo.
/// Archivo en la carpeta de datos; el candado evita la carrera entre
/// hilos del programa.
/// </summary>
public static class Estadisticas
{
    private static string Archivo => Path.Combine(
        Protocolo.Core.Utilidades.RutasApp.CarpetaDatos, "estadisticas-impresion.json");
    private static readonly object Candado = new();
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    /// <summary>
    /// Registra un trabajo impreso. <paramref name="tipo"/>: "Protocolo",
    /// "Testimonio", "Entrelineado" o "Calibración". En protocolo,
    /// <paramref name="frentes"/> son las hojas y <paramref name="caras"/>
    /// las páginas de texto.
    /// </summary>
    public static void Registrar(string tipo, int caras, int frentes)
    {
        try
        {
            lock (Candado)
            {
                // Read, update and write all happen under the lock so two threads cannot lose each
                // other's counts. The lock does not cover other processes. A file that cannot be
                // read right now (held by another process, an I/O error) throws to the catch below,
                // so this job goes uncounted instead of the earlier months being overwritten.
                List<MesImpresion> todos;
                try { todos = LeerArchivo(); }
                catch (JsonException) { todos = new(); }
                // The "yyyy-MM" key uses local time, and it sorts chronologically as text, which
                // is what the OrderBy on Mes relies on.
                string clave = DateTime.Now.ToString("yyyy-MM");
                MesImpresion mes = todos.FirstOrDefault(x => x.Mes == clave) ?? new MesImpresion { Mes = clave };
                if (!todos.Contains(mes)) todos.Add(mes);
                // The tipo must match exactly, including case and the accent in "Calibración". An
                // unknown tipo still adds the month and rewrites the file with no count changed.
                switch (tipo)
                {
                    case "Protocolo":
                        mes.HojasProtocolo += frentes;
                        mes.CarasProtocolo += caras;
                        mes.TrabajosProtocolo++;
                        break;
                    case "Testimonio":
                        mes.CarasTestimonio += caras;
                        break;
                    case "Entrelineado":
                        mes.CarasEntrelineado += caras;
                        break;
                    case "Calibración":
                        mes.Calibraciones++;
                        break;
                }
                Directory.CreateDirectory(Protocolo.Core.Utilidades.RutasApp.CarpetaDatos);
                File.WriteAllText(Archivo, JsonSerializer.Serialize(
                    todos.OrderBy(x => x.Mes).ToList(), Json));
            }
        }
        catch { /* la estadística no debe estorbar la impresión */ }
    }

    public static List<MesImpresion> Leer()
    {
        try
        {
            // An unreadable or corrupt file reads as empty. Only a corrupt one is replaced by the
            // next Registrar, with a file holding the current month.
            return LeerArchivo();
        }
        catch { return new(); }
    }

    private static List<MesImpresion> LeerArchivo() => File.Exists(Archivo)
        ? JsonSerializer.Deserialize<List<MesImpresion>>(File.ReadAllText(Archivo)) ?? new() : new();
}

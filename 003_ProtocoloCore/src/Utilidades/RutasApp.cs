namespace Protocolo.Core.Utilidades;

/// <summary>Rutas de datos (protocolo y licencia) en la carpeta
/// TaldeVo/NuevoProtocolo. En una instalación antigua (NuevoProtocolo
/// en la raíz) los archivos se copian la primera vez, sin borrar el original.</summary>
public static class RutasApp
{
    private static string LocalAppData
        => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string CarpetaDatos => Path.Combine(LocalAppData, "TaldeVo", "NuevoProtocolo");
    public static string CarpetaAntigua => Path.Combine(LocalAppData, "NuevoProtocolo");

    public static readonly string[] ArchivosDeDatos =
        { "protocolo.db", "protocolo.db-wal", "protocolo.db-shm", "licencia.json", "licencia.fecha" };

    /// <summary>Copia (no mueve) desde la carpeta antigua los archivos que
    /// falten en la nueva; los de la base de datos solo si la carpeta nueva
    /// aún no tiene su propia base.</summary>
    public static void MigrarDatosAntiguos()
    {
        Directory.CreateDirectory(CarpetaDatos);
        bool yaHayBase = File.Exists(Path.Combine(CarpetaDatos, "protocolo.db"));
        foreach (var archivo in ArchivosDeDatos)
        {
            var antigua = Path.Combine(CarpetaAntigua, archivo);
            var nueva = Path.Combine(CarpetaDatos, archivo);
            if (!File.Exists(antigua) || File.Exists(nueva)) continue;
            if (yaHayBase && archivo.StartsWith("protocolo.db", StringComparison.Ordinal)) continue;
            File.Copy(antigua, nueva);
        }
    }
}

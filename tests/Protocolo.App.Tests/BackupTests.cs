using System.IO.Compression;
using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;
using Protocolo.Data;
using Xunit;

namespace Protocolo.App.Tests;

/// ServicioBackup as BackupWindow and MainWindow use it. The database is reached the way
/// ServicioBackup reaches it (a ServicioDatos on RutaPredeterminada), not through Servicios.Datos,
/// whose instance keeps the path of the first folder it saw.
public class BackupTests
{
    private static readonly Progress<string> SinProgreso = new();

    private static async Task<ServicioDatos> BaseNuevaAsync()
    {
        Entorno.Nuevo();
        var datos = new ServicioDatos(ServicioDatos.RutaPredeterminada());
        await datos.InicializarAsync();
        return datos;
    }

    private static async Task<int[]> LibrosAsync() =>
        (await new ServicioDatos(ServicioDatos.RutaPredeterminada()).LibrosAsync()).Select(l => l.Numero).Order().ToArray();

    [Fact]
    public async Task Un_backup_guarda_la_base_y_restaurarlo_la_devuelve()
    {
        var datos = await BaseNuevaAsync();
        await datos.GuardarAsync(new LibroProtocolo { Numero = 7 });

        var backup = await ServicioBackup.CrearAsync("Manual", SinProgreso);
        Assert.True(backup.Exito, backup.Detalle);
        Assert.Equal(ServicioBackup.CarpetaBackups, Path.GetDirectoryName(backup.Archivo));
        using (var zip = ZipFile.OpenRead(backup.Archivo))
            Assert.NotNull(zip.GetEntry("Base de datos/protocolo.db"));

        await datos.GuardarAsync(new LibroProtocolo { Numero = 8 });
        var restauracion = ServicioBackup.Restaurar(backup.Archivo);
        Assert.True(restauracion.Exito, restauracion.Detalle);
        Assert.Equal("Restauración", restauracion.Tipo);
        Assert.Equal(new[] { 1, 7 }, await LibrosAsync());

        // History: newest first; the last good backup is the backup, not the restoration.
        Assert.Equal(["Restauración", "Manual"], ServicioBackup.Historial().Select(h => h.Tipo));
        Assert.Equal(backup, ServicioBackup.UltimoExitoso());
    }

    [Fact]
    public async Task El_backup_automatico_queda_pendiente_hasta_que_corre_uno_automatico()
    {
        await BaseNuevaAsync();
        Assert.False(ServicioBackup.HayPendiente(out _));   // off by default

        ServicioBackup.GuardarConfig(new ConfigBackup { Automatico = true, Hora = "00:00" });
        Assert.True(ServicioBackup.HayPendiente(out var programado));
        Assert.Equal(DateTime.Today, programado);

        await ServicioBackup.CrearAsync("Manual", SinProgreso);
        Assert.True(ServicioBackup.HayPendiente(out _));

        var automatico = await ServicioBackup.CrearAsync("Programado", SinProgreso);
        Assert.True(automatico.Exito, automatico.Detalle);
        Assert.False(ServicioBackup.HayPendiente(out _));
        Assert.NotNull(ServicioBackup.LeerConfig().UltimoAutomatico);
    }

    /// Failures come back as records (nothing throws), are kept in the history and leave the data
    /// as it was.
    [Fact]
    public async Task Un_backup_o_una_restauracion_que_fallan_quedan_anotados_sin_tocar_la_base()
    {
        var datos = await BaseNuevaAsync();
        await datos.GuardarAsync(new LibroProtocolo { Numero = 7 });

        var ajeno = Path.Combine(Entorno.Raiz, Guid.NewGuid() + ".zip");
        using (var zip = ZipFile.Open(ajeno, ZipArchiveMode.Create))
            zip.CreateEntry("otra cosa.txt");
        var restauracion = ServicioBackup.Restaurar(ajeno);
        Assert.False(restauracion.Exito);
        Assert.Equal("Restauración", restauracion.Tipo);
        Assert.Equal(new[] { 1, 7 }, await LibrosAsync());

        // A file where the Backups folder should go makes the backup itself fail.
        File.WriteAllText(ServicioBackup.CarpetaBackups, "");
        var backup = await ServicioBackup.CrearAsync("Manual", SinProgreso);
        Assert.False(backup.Exito);
        Assert.Equal([false, false], ServicioBackup.Historial().Select(h => h.Exito));
        Assert.Null(ServicioBackup.UltimoExitoso());
    }
}

using System.Globalization;
using Protocolo.App.Infraestructura;
using Xunit;

namespace Protocolo.App.Tests;

/// ServicioLicencia as App.OnStartup uses it (Verificar before anything opens). No licence is
/// made here: only the trial and damaged files. On Linux the registry copy of the trial start
/// throws PlatformNotSupportedException, which the service swallows, so only the file copy counts.
public class LicenciaTests
{
    private static void Escribir(string carpeta, string archivo, DateTime fecha) =>
        File.WriteAllText(Path.Combine(carpeta, archivo), fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    [Fact]
    public void Una_instalacion_nueva_abre_con_la_prueba_de_30_dias_y_la_recuerda()
    {
        Entorno.Nuevo();
        var primera = new ServicioLicencia();
        Assert.True(primera.Verificar());
        Assert.Equal(EstadoLicencia.Vigente, primera.Estado);
        Assert.True(primera.EnPrueba);
        Assert.True(primera.PruebaRecienIniciada);
        Assert.Equal(30, primera.Actual!.DiasRestantes(DateTime.Today));

        // The next start finds the stored start: same trial, and no "trial started" notice again.
        var segunda = new ServicioLicencia();
        Assert.True(segunda.Verificar());
        Assert.False(segunda.PruebaRecienIniciada);
        Assert.Equal(primera.Actual.FechaEmision, segunda.Actual!.FechaEmision);
    }

    [Fact]
    public void Un_archivo_de_licencia_danado_no_abre_el_programa_ni_da_prueba()
    {
        var carpeta = Entorno.Nuevo();
        Directory.CreateDirectory(carpeta);
        File.WriteAllText(Path.Combine(carpeta, "licencia.json"), "{\"dias\": 365, \"serie\": \"no-es-una-serie\"}");
        var s = new ServicioLicencia();
        Assert.False(s.Verificar());
        Assert.Equal(EstadoLicencia.Danada, s.Estado);
        Assert.False(s.EnPrueba);
        Assert.False(string.IsNullOrWhiteSpace(s.Error));

        File.WriteAllBytes(Path.Combine(carpeta, "licencia.json"), [0xFF, 0x00, 0x13, 0x37]);
        Assert.False(s.Verificar());
        Assert.Equal(EstadoLicencia.Danada, s.Estado);
    }

    /// The trial cannot be stretched: it expires after 30 days, a clock turned back is caught by
    /// the last date seen, and revoking with no trial on record does not hand out a new one.
    [Fact]
    public void La_prueba_vence_y_no_se_alarga()
    {
        var carpeta = Directory.CreateDirectory(Entorno.Nuevo()).FullName;
        Escribir(carpeta, "prueba.inicio", DateTime.Today.AddDays(-31));
        var vencida = new ServicioLicencia();
        Assert.False(vencida.Verificar());
        Assert.Equal(EstadoLicencia.Vencida, vencida.Estado);

        carpeta = Directory.CreateDirectory(Entorno.Nuevo()).FullName;
        Escribir(carpeta, "prueba.inicio", DateTime.Today);
        Escribir(carpeta, "licencia.fecha", DateTime.Today.AddDays(40));
        var relojAtrasado = new ServicioLicencia();
        Assert.Equal(DateTime.Today.AddDays(40), relojAtrasado.Hoy);
        Assert.False(relojAtrasado.Verificar());
        Assert.Equal(EstadoLicencia.Vencida, relojAtrasado.Estado);

        Entorno.Nuevo();
        var revocada = new ServicioLicencia();
        Assert.False(revocada.Revocar());
        Assert.Equal(EstadoLicencia.Vencida, revocada.Estado);
        Assert.False(revocada.PruebaRecienIniciada);
    }
}

using Protocolo.App.Infraestructura;
using Xunit;

namespace Protocolo.App.Tests;

/// The Filólogo's accent pass as MainWindow runs it: RevisarTildes over the editor text, then
/// Unir with the spell checker's errors.
public class TildesTests
{
    [Fact]
    public void Las_tildes_se_suman_a_la_ortografia_en_un_solo_error_por_palabra()
    {
        Entorno.Nuevo();
        const string texto = "Jose presenta su cedula y la inscripcion";
        var tildes = Funciones.RevisarTildes(texto, new HashSet<string>());
        Assert.Equal(["José", "cédula", "inscripción"], tildes.Select(t => t.Sugerencias.Single()));

        // The spell checker also marked "cedula" (same start) and a word the accent pass ignores.
        int cedula = texto.IndexOf("cedula"), presenta = texto.IndexOf("presenta");
        var ortografia = new List<ErrorTexto>
        {
            new(cedula, 6, "cedula", TipoError.Ortografia, ["cédula", "cebada"]),
            new(presenta, 8, "presenta", TipoError.Ortografia, ["presente"]),
        };
        var errores = Funciones.Unir(ortografia, tildes);

        Assert.Equal([0, presenta, cedula, texto.IndexOf("inscripcion")], errores.Select(e => e.Inicio));
        Assert.Equal(["cédula", "cebada"], errores[2].Sugerencias);
    }

    /// The suggestion keeps the word's capitals (all caps, capitalised, a proper name written in
    /// lower case), and the -ción/-sión rule only applies to words longer than five letters.
    [Theory]
    [InlineData("CEDULA", "CÉDULA")]
    [InlineData("Articulo", "Artículo")]
    [InlineData("maria", "María")]
    [InlineData("ACCION", "ACCIÓN")]
    [InlineData("cion", null)]
    [InlineData("cédula", null)]
    public void La_sugerencia_respeta_las_mayusculas(string palabra, string? esperada) =>
        Assert.Equal(esperada, Funciones.SugerenciaTilde(palabra));

    [Fact]
    public void Las_palabras_del_diccionario_propio_y_las_omitidas_no_se_marcan()
    {
        Entorno.Nuevo();
        Funciones.AgregarAlDiccionario("Perez");
        Assert.Empty(Funciones.RevisarTildes("PEREZ y Perez", null));
        Assert.Empty(Funciones.RevisarTildes("segun", new HashSet<string> { "segun" }));
    }
}

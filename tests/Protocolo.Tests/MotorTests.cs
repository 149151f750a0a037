/*
 * Runs MotorProtocolo's layout with a fake measurer that gives every character 10 mm, so how many
 * words fit on a row becomes plain arithmetic. The tests check how text flows across rows, sides
 * and folios, how words are split and flagged for justifying or filling, and the Inicio, Fin and
 * Siguiente positions. The same default sheet geometry is shared by every test and is also checked
 * directly, along with Entrelinea and Validar's error messages.
 */
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Xunit;

namespace Protocolo.Tests;

public sealed class MotorTests
{
    /// Every character is 10 mm wide: the default sheet (216 − 30 − 20 = 166 mm) takes 16 per line.
    private sealed class Medidor : IMedidorTexto { public double AnchoMm(string t, FuenteSpec f) => t.Length * 10; }

    /// <summary>
    /// Built once from a default PerfilImpresion; every Procesar call and geometry assertion here
    /// uses it.
    /// </summary>
    private static readonly GeometriaHoja Hoja = GeometriaHoja.DesdePerfil(new PerfilImpresion());
    private static readonly FuenteSpec Fuente = new("Arial", 12);

    /// <summary>
    /// A new engine on each call, so no state can leak between tests.
    /// </summary>
    private static ResultadoProceso Procesar(string texto, OpcionesProceso op) =>
        new MotorProtocolo(new Medidor()).Procesar(texto, Hoja, Fuente, op);

    [Fact]
    public void Procesar_LlenaRenglonesYPasaDeFrenteAVueltoYAlFolioSiguiente()
    {
        // Four "abc" fill a line (15 chars); 126 words make 31 full lines and a closing one of 2.
        var texto = string.Join(" ", Enumerable.Repeat("abc", 126));
        // Starting on row 30 of the front leaves room for only one line there: 31 full lines cover
        // front row 30 and vuelto rows 1–30, and the closing line goes to folio 2, front, row 1.
        var r = Procesar(texto, new OpcionesProceso { RenglonInicio = 30 });

        Assert.Equal(new[] { (1, Cara.Frente, 1), (1, Cara.Vuelto, 30), (2, Cara.Frente, 1) },
            r.Paginas.Select(p => (p.Folio, p.Cara, p.Lineas.Count)));
        Assert.Equal(new PosicionProtocolo(1, Cara.Frente, 30), r.Inicio);
        Assert.Equal(new PosicionProtocolo(2, Cara.Frente, 1), r.Fin);
        // Siguiente is the row after Fin on the same side. HojasUtilizadas counts folios 1 and 2.
        Assert.Equal(new PosicionProtocolo(2, Cara.Frente, 2), r.Siguiente);
        Assert.Equal(2, r.HojasUtilizadas);
        Assert.Equal(Enumerable.Range(1, 30), r.Paginas[1].Lineas.Select(l => l.Renglon));

        // With default options, full lines are justified but not filled, while the closing line is
        // filled and not justified.
        var primera = r.Paginas[0].Lineas.Single();
        Assert.Equal(30, primera.Renglon);
        Assert.Equal(4, primera.Palabras.Count);
        Assert.True(primera.Justificada);
        Assert.False(primera.Rellenar);
        var cierre = r.Paginas[2].Lineas.Single();
        Assert.Equal(2, cierre.Palabras.Count);
        Assert.False(cierre.Justificada);
        Assert.True(cierre.Rellenar);
    }

    [Fact]
    public void Procesar_ParteLaPalabraMasLargaQueElRenglon()
    {
        // 40 characters are 400 mm, wider than the 166 mm row, so the word is cut into 16, 16 and
        // 8 characters, and the 8-character remainder shares its row with "ab".
        var r = Procesar(new string('x', 40) + " ab", new OpcionesProceso());

        var lineas = r.Paginas.Single().Lineas;
        Assert.Equal(new[] { new string('x', 16), new string('x', 16), new string('x', 8) + " ab" },
            lineas.Select(l => string.Join(" ", l.Palabras)));
        Assert.False(lineas[0].Justificada);   // a one-word line is never justified
    }

    [Fact]
    public void Procesar_PorRenglonCadaParrafoCierraYRespetaOpciones()
    {
        // NBSP joins; blank lines give no row; Justificar=false and Relleno=Ninguno are kept.
        var r = Procesar("uno dos tres cuatro cinco\r\n\r\nseis\u00A0siete", new OpcionesProceso
        {
            TextoCorrido = false, Justificar = false, Relleno = EstiloRelleno.Ninguno, CaraInicio = Cara.Vuelto, FolioInicio = 4,
        });

        // "uno dos tres cuatro" would take 19 characters, more than the 16 that fit, so the row
        // breaks after "tres". The non-breaking space keeps "seis siete" as one 10-character word.
        var lineas = r.Paginas.Single().Lineas;
        Assert.Equal(new[] { "uno dos tres", "cuatro cinco", "seis\u00A0siete" }, lineas.Select(l => string.Join(" ", l.Palabras)));
        Assert.All(lineas, l => Assert.False(l.Justificada || l.Rellenar));
        // Three rows are used from row 1 of folio 4's vuelto, so the next free row is 4 on that
        // same side.
        Assert.Equal(new PosicionProtocolo(4, Cara.Vuelto, 4), r.Siguiente);
    }

    [Fact]
    public void Procesar_TextoVacioDejaLaCaraInicialSinLineas()
    {
        // A space, a zero-width space and a line break yield no words, yet one empty page is still
        // returned at the starting side.
        var r = Procesar(" \u200B\r\n", new OpcionesProceso { RenglonInicio = 7 });

        Assert.Empty(r.Paginas.Single().Lineas);
        Assert.Equal(r.Inicio, r.Fin);
        Assert.Equal(r.Inicio, r.Siguiente);
    }

    /// <summary>
    /// Row 0, row 31 and folio 0 lie outside the default sheet's 30 rows and folios counted from 1.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(31, 1)]
    [InlineData(1, 0)]
    public void Procesar_RechazaInicioFueraDeLaHoja(int renglon, int folio) =>
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            Procesar("texto", new OpcionesProceso { RenglonInicio = renglon, FolioInicio = folio }));

    [Fact]
    public void Entrelinea_UnaLineaSubidaSinRellenoNiJustificar()
    {
        // The double space and the newline both act as word breaks. The result is a single line on
        // row 7 of folio 3's vuelto with a negative vertical offset.
        var p = MotorProtocolo.Entrelinea("entre  renglones\nagregado", Cara.Vuelto, 7, 3, Hoja);

        Assert.Equal((3, Cara.Vuelto), (p.Folio, p.Cara));
        var l = p.Lineas.Single();
        Assert.Equal(7, l.Renglon);
        Assert.Equal(new[] { "entre", "renglones", "agregado" }, l.Palabras);
        Assert.Equal(-4.25, l.DesplazamientoVerticalMm);
        Assert.False(l.Justificada || l.Rellenar);
    }

    [Fact]
    public void Geometria_UltimaRayaEn309YHojaPredeterminadaValida()
    {
        // Compared to 6 decimal places, because the row position is computed in floating point.
        Assert.Equal(309, Hoja.RayaRenglonMm(Cara.Frente, 30), 6);
        Assert.Equal(166, Hoja.AnchoUtilMm(Cara.Vuelto));
        Assert.Empty(Hoja.Validar());
    }

    /// <summary>
    /// Each entry breaks one field of a default profile and names a fragment of the message Validar
    /// must report. With 40 rows, the front's rows run past the paper's edge.
    /// </summary>
    public static TheoryData<Action<PerfilImpresion>, string> HojasMalas => new()
    {
        { p => p.PapelAltoMm = 0, "ancho y alto mayores que cero" },
        { p => p.RenglonesPorCara = 0, "al menos un renglón" },
        { p => p.AltoRenglonMm = 0, "alto del renglón" },
        { p => p.VueltoIzquierdoMm = 200, "márgenes del vuelto" },
        { p => p.RenglonesPorCara = 40, "renglones del frente pasan del borde" },
    };

    [Theory]
    [MemberData(nameof(HojasMalas))]
    public void Geometria_ValidarDiceElMotivo(Action<PerfilImpresion> estropear, string motivo)
    {
        var perfil = new PerfilImpresion();
        estropear(perfil);
        // Validar returns a list of messages. Any one containing the fragment passes, so other
        // errors may also be reported.
        Assert.Contains(GeometriaHoja.DesdePerfil(perfil).Validar(), e => e.Contains(motivo));
    }
}

using Protocolo.Core.Dominio;

namespace Protocolo.Core.Motor;

/// <summary>Fuente del texto: nombre de la familia y tamaño en puntos.</summary>
public sealed record FuenteSpec(string Nombre, double TamanoPt);

/// <summary>Posición en el protocolo: folio, cara y renglón (1-based).</summary>
public sealed record PosicionProtocolo(int Folio, Cara Cara, int Renglon)
{
    /// <summary>Se muestra al usuario: «folio 3 vuelto, renglón 7».</summary>
    public override string ToString() => $"folio {Folio} {(Cara == Cara.Frente ? "frente" : "vuelto")}, renglón {Renglon}";
}

/// <summary>Una línea colocada en un renglón de la cara.</summary>
public sealed class LineaProtocolo
{
    public LineaProtocolo(int renglon, IReadOnlyList<string> palabras, bool justificar, bool conRelleno, double offsetMm)
    {
        Renglon = renglon;
        Palabras = palabras;
        Justificada = justificar;
        Rellenar = conRelleno;
        DesplazamientoVerticalMm = offsetMm;
    }

    public int Renglon { get; }
    public IReadOnlyList<string> Palabras { get; }
    public bool Justificada { get; }
    public bool Rellenar { get; }
    /// <summary>Negativo sube el texto dentro del renglón (entrelínea).</summary>
    public double DesplazamientoVerticalMm { get; }
}

/// <summary>Texto colocado libremente en la hoja, en milímetros desde la esquina superior izquierda.</summary>
public sealed record TextoLibre(string Texto, double XMm, double LineaBaseMm, AlineacionTexto Alineacion,
    FuenteSpec? Fuente = null, string? ColorHex = null);

/// <summary>Línea o rectángulo colocado en la hoja, en milímetros.</summary>
public sealed record FiguraLibre(TipoFigura Tipo, double X1Mm, double Y1Mm, double X2Mm, double Y2Mm,
    string ColorHex, double GrosorMm);

/// <summary>Márgenes y calibración de una cara.</summary>
public sealed record GeometriaCara(double SuperiorMm, double IzquierdoMm, double DerechoMm,
    double CalibracionXMm, double CalibracionYMm);

/// <summary>Geometría de la hoja de protocolo, tomada de un perfil de impresión.</summary>
public sealed class GeometriaHoja
{
    public required double PapelAnchoMm { get; init; }
    public required double PapelAltoMm { get; init; }
    public required int RenglonesPorCara { get; init; }
    public required double AltoRenglonMm { get; init; }
    private double ElevacionTextoMm { get; init; }
    public required double DesplazamientoEntrelineaMm { get; init; }
    public required GeometriaCara Frente { get; init; }
    public required GeometriaCara Vuelto { get; init; }

    public static GeometriaHoja DesdePerfil(PerfilImpresion p) => new()
    {
        PapelAnchoMm = p.PapelAnchoMm,
        PapelAltoMm = p.PapelAltoMm,
        RenglonesPorCara = p.RenglonesPorCara,
        AltoRenglonMm = p.AltoRenglonMm,
        ElevacionTextoMm = p.ElevacionTextoMm,
        DesplazamientoEntrelineaMm = p.DesplazamientoEntrelineaMm,
        Frente = new(p.FrenteSuperiorMm, p.FrenteIzquierdoMm, p.FrenteDerechoMm, p.FrenteCalibracionXMm, p.FrenteCalibracionYMm),
        Vuelto = new(p.VueltoSuperiorMm, p.VueltoIzquierdoMm, p.VueltoDerechoMm, p.VueltoCalibracionXMm, p.VueltoCalibracionYMm),
    };

    public GeometriaCara De(Cara cara) => cara == Cara.Frente ? Frente : Vuelto;

    public double AnchoUtilMm(Cara cara) => PapelAnchoMm - De(cara).IzquierdoMm - De(cara).DerechoMm;

    /// <summary>La raya bajo el renglón r: con 30 × 8,5 mm desde 54 mm, la última queda en 309 mm.</summary>
    public double RayaRenglonMm(Cara cara, int renglon) => De(cara).SuperiorMm + renglon * AltoRenglonMm;

    /// <summary>El texto se apoya sobre la raya, elevado ElevacionTextoMm.</summary>
    public double LineaBaseMm(Cara cara, int renglon) => RayaRenglonMm(cara, renglon) - ElevacionTextoMm;

    public double InferiorResultanteMm(Cara cara) => PapelAltoMm - De(cara).SuperiorMm - RenglonesPorCara * AltoRenglonMm;

    /// <summary>Motivos por los que la hoja no sirve; vacía si sirve.</summary>
    public List<string> Validar()
    {
        var errores = new List<string>();
        if (PapelAnchoMm <= 0 || PapelAltoMm <= 0) errores.Add("El papel debe tener ancho y alto mayores que cero.");
        if (RenglonesPorCara <= 0) errores.Add("Debe haber al menos un renglón por cara.");
        if (AltoRenglonMm <= 0) errores.Add("El alto del renglón debe ser mayor que cero.");
        foreach (var cara in new[] { Cara.Frente, Cara.Vuelto })
        {
            var nombre = cara == Cara.Frente ? "frente" : "vuelto";
            if (AnchoUtilMm(cara) <= 0) errores.Add($"Los márgenes del {nombre} no dejan ancho para el texto.");
            if (InferiorResultanteMm(cara) < 0) errores.Add($"Los renglones del {nombre} pasan del borde inferior de la hoja.");
        }
        return errores;
    }
}

namespace Protocolo.Core.Dominio;

using Protocolo.Core.Utilidades;

/// <summary>Base común: identificador, control de borrado lógico y auditoría UTC.</summary>
public abstract class EntidadBase
{
    /// <summary>
    /// Version 7 GUIDs carry a timestamp, so ids from later instances sort after earlier ones.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public bool Eliminado { get; set; }
    /// <summary>
    /// Both audit stamps take the clock separately at construction, so they may differ by a few
    /// ticks.
    /// </summary>
    public DateTime CreadoUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModificadoUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Datos del notario autorizante.</summary>
public sealed class Notario : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string Carne { get; set; } = "";
    public string Cedula { get; set; } = "";
    public string Domicilio { get; set; } = "";
    public string Correo { get; set; } = "";
    public string Telefono { get; set; } = "";
}

/// <summary>Un libro de protocolo.</summary>
public sealed class LibroProtocolo : EntidadBase
{
    public override string ToString() => $"Libro {Numero}";
    public int Numero { get; set; } = 1;
    public int TotalHojas { get; set; } = 100;

    /// <summary>Notario autorizante.</summary>
    public Guid? NotarioId { get; set; }
    public Notario? Notario { get; set; }
    public DateTime? FechaApertura { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    /// <summary>
    /// Starts at the enum's zero value until set.
    /// </summary>
    public EstadoLibro Estado { get; set; }
    public string Notas { get; set; } = "";
    public List<Escritura> Escrituras { get; set; } = new();
}

/// <summary>
/// Una escritura pública. Los folios se guardan como número de folio, cara y renglón
/// de inicio y de fin.
/// </summary>
public sealed class Escritura : EntidadBase
{
    public Guid LibroId { get; set; }
    public LibroProtocolo? Libro { get; set; }
    public int Numero { get; set; }
    /// <summary>
    /// Local time, unlike the UTC audit fields in EntidadBase.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Acto { get; set; } = "";
    public string Otorgantes { get; set; } = "";
    public string Texto { get; set; } = "";
    public int? FolioInicio { get; set; }
    public Cara? CaraInicio { get; set; }
    public int? RenglonInicio { get; set; }
    public int? FolioFin { get; set; }
    public Cara? CaraFin { get; set; }
    public int? RenglonFin { get; set; }
    public EstadoEscritura Estado { get; set; }
    public string FuenteNombre { get; set; } = "Arial";
    public double FuenteTamanoPt { get; set; } = 12;
    public string Notas { get; set; } = "";
    public string Etiquetas { get; set; } = "";
    /// <summary>
    /// Rebuilt from Etiquetas on every read; nothing here stores it.
    /// </summary>
    public IReadOnlyList<EtiquetaVista> VistaEtiquetas => EtiquetasUtil.Vistas(Etiquetas);
    public string Cuantia { get; set; } = "";

    /// <summary>Folios o hojas salvadas.</summary>
    public string Salvados { get; set; } = "";

    /// <summary>Archivos de referencia.</summary>
    public string ArchivosReferencia { get; set; } = "";

    /// <summary>Coincidencia declarada.</summary>
    public string Coincidencia { get; set; } = "";

    /// <summary>Veces que se ha expedido un testimonio de esta escritura.</summary>
    public int TestimoniosExpedidos { get; set; }

    /// <summary>Fecha del último testimonio expedido.</summary>
    public DateTime? FechaUltimoTestimonio { get; set; }

    /// <summary>Indica si la escritura ya se remitió en el índice.</summary>
    public bool IndiceRemitido { get; set; }

    public DateTime? FechaRemisionIndice { get; set; }

    /// <summary>
    /// Empty unless all four start and end folio and face values are set; the line numbers do not
    /// take part.
    /// </summary>
    public string FoliosTexto => FolioInicio is { } a && FolioFin is { } b
        && CaraInicio is { } ca && CaraFin is { } cb
        ? Utilidades.Folios.Formatear(a, ca, b, cb) : "";
}

/// <summary>
/// Perfil de impresión: papel, márgenes y calibración por cara.
/// "Vuelto" es la segunda cara de la hoja.
/// </summary>
public sealed class PerfilImpresion : EntidadBase
{
    public override string ToString() =>
        Tipo == TipoHoja.Testimonio ? $"{Nombre}" : Nombre;

    /// <summary>Preset del testimonio: papel oficio, Arial 11, márgenes de 30 mm
    /// y 30 renglones por cara.</summary>
    public static PerfilImpresion NuevoTestimonio(string impresora = "") => new()
    {
        Nombre = "Testimonio (papel de seguridad, oficio)",
        Impresora = impresora,
        Tipo = TipoHoja.Testimonio,
        PapelAnchoMm = 216, PapelAltoMm = 330,
        FrenteSuperiorMm = 30, FrenteIzquierdoMm = 30, FrenteDerechoMm = 30,
        FrenteCalibracionXMm = 0, FrenteCalibracionYMm = 0,
        VueltoSuperiorMm = 30, VueltoIzquierdoMm = 30, VueltoDerechoMm = 30,
        VueltoCalibracionXMm = 0, VueltoCalibracionYMm = 0,
        RenglonesPorCara = 30, AltoRenglonMm = 8.47, ElevacionTextoMm = 1.2,
        FuenteNombre = "Arial", FuenteTamanoPt = 11,
    };
    /// <summary>
    /// Each property default differs from the testimony preset, so a profile made with new() is a
    /// protocol-paper profile.
    /// </summary>
    public string Nombre { get; set; } = "Protocolo CR";
    public bool Predeterminado { get; set; }
    public TipoHoja Tipo { get; set; }
    public string Impresora { get; set; } = "";
    public double PapelAnchoMm { get; set; } = 216;
    public double PapelAltoMm { get; set; } = 330;
    public double FrenteSuperiorMm { get; set; } = 54;
    public double FrenteIzquierdoMm { get; set; } = 30;
    public double FrenteDerechoMm { get; set; } = 20;
    public double FrenteCalibracionXMm { get; set; } = 1;
    /// <summary>
    /// Negative values move the text the other way from positive ones on the Y axis.
    /// </summary>
    public double FrenteCalibracionYMm { get; set; } = -9.1;
    public double VueltoSuperiorMm { get; set; } = 54;
    /// <summary>
    /// Left and right margins swap between faces: front 30/20 mm, back 20/30 mm.
    /// </summary>
    public double VueltoIzquierdoMm { get; set; } = 20;
    public double VueltoDerechoMm { get; set; } = 30;
    public double VueltoCalibracionXMm { get; set; } = 0;
    public double VueltoCalibracionYMm { get; set; } = -8;
    /// <summary>
    /// 30 lines × 8.5 mm = 255 mm of text, ending at 54 + 255 = 309 mm, inside the 330 mm sheet.
    /// </summary>
    public int RenglonesPorCara { get; set; } = 30;
    public double AltoRenglonMm { get; set; } = 8.5;
    public double ElevacionTextoMm { get; set; } = 1.2;
    /// <summary>
    /// Half of AltoRenglonMm (8.5 / 2 = 4.25). NuevoTestimonio leaves this value as it is, even
    /// with 8.47 mm lines.
    /// </summary>
    public double DesplazamientoEntrelineaMm { get; set; } = 4.25;
    public string FuenteNombre { get; set; } = "Arial";
    public double FuenteTamanoPt { get; set; } = 12;
    public bool Justificar { get; set; } = true;
    public EstiloRelleno Relleno { get; set; } = EstiloRelleno.Guiones;
    public bool CompensarAreaImprimible { get; set; } = true;
    public bool ModoPrevencion { get; set; } = true;

    /// <summary>La hoja pasa boca abajo por la impresora.</summary>
    public bool HojaBocaAbajo { get; set; } = true;

    public bool EncabezadoEntraPrimero { get; set; } = true;
}

/// <summary>Plantilla de texto reutilizable.</summary>
public sealed class Plantilla : EntidadBase
{
    public override string ToString() => Nombre;
    public string Nombre { get; set; } = "";
    public string Categoria { get; set; } = "Razón notarial";
    public string Contenido { get; set; } = "";
    public bool DelSistema { get; set; }
}

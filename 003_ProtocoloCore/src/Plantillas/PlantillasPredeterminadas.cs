using Protocolo.Core.Dominio;

namespace Protocolo.Core.Plantillas;

/// <summary>Plantillas del sistema que se siembran en una base nueva. Sus campos son los que
/// arma la ventana principal para la razón notarial (libro, escrituras, fecha y lugar).</summary>
public static class PlantillasPredeterminadas
{
    public static IEnumerable<Plantilla> Todas() =>
    [
        Nueva("Razón de cierre del tomo",
            "Razón de cierre: el tomo número {NumeroLibro} de mi protocolo, de {TotalHojas} hojas, queda cerrado. " +
            "Contiene {InstrumentosAutorizados} instrumentos autorizados y {InstrumentosNoPasaron} que no pasaron, " +
            "en {HojasUtilizadas} hojas utilizadas. {Lugar}, {Fecha}."),
        Nueva("Razón de vencimiento del tomo",
            "Razón: el tomo número {NumeroLibro} de mi protocolo vence el {FechaVencimiento}. {Lugar}, {Fecha}."),
        Nueva("Razón de testimonio expedido",
            "Razón: expido testimonio de la escritura número {NumeroEscritura}, que corre del folio {FolioInicial} " +
            "al folio {FolioFinal} del tomo {NumeroLibro} de mi protocolo, a solicitud de {Destinatario}. {Lugar}, {FechaOtorgamiento}."),
    ];

    private static Plantilla Nueva(string nombre, string contenido) =>
        new() { Nombre = nombre, Categoria = "Razón notarial", Contenido = contenido, DelSistema = true };
}

using System.Printing;
using System.Windows;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;

namespace Protocolo.Impresion;

/// <summary>
/// Imprime las páginas del protocolo a tamaño real: cada página ocupa una hoja física.
///   • width/height = exactamente el tamaño del papel del perfil,
///   • sin rotación, sin escalado y a una sola cara,
///   • opcionalmente se compensa el área imprimible de la impresora y se aplica la calibración del perfil.
/// </summary>
public sealed class ServicioImpresion
{
    private readonly RenderizadorProtocolo _render = new();

    /// <summary>
    /// Lists local and connected queues by full name, sorted. Any failure while enumerating yields
    /// an empty list instead of an exception.
    /// </summary>
    public static IReadOnlyList<string> Impresoras()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var colas = server.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            // Each queue is released once its name is read.
            return colas.Select(q => { using (q) return q.FullName; })
                .OrderBy(n => n)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns null when the default queue cannot be read.
    /// </summary>
    public static string? ImpresoraPredeterminada()
    {
        try { using var cola = LocalPrintServer.GetDefaultPrintQueue(); return cola.FullName; }
        catch { return null; }
    }

    public void Imprimir(
        IReadOnlyList<PaginaProtocolo> paginas,
        PerfilImpresion perfil,
        FuenteSpec fuente,
        string nombreTrabajo,
        IReadOnlyCollection<int>? seleccion = null)
    {
        var hoja = GeometriaHoja.DesdePerfil(perfil);
        // seleccion holds 1-based page numbers. Numbers outside the range are ignored, and repeats
        // do not print a page twice.
        var salida = seleccion is null
            ? paginas
            : paginas.Where((p, i) => seleccion.Contains(i + 1)).ToList();
        if (salida.Count == 0) throw new InvalidOperationException("No hay páginas para imprimir.");

        // The queue is opened outside the try, so a failed lookup leaves nothing to dispose.
        var cola = AbrirCola(perfil.Impresora);
        try
        {
            // The ticket is validated before anything is drawn, so a rejected size or scaling
            // stops the job before it is sent.
            var ticket = TicketExacto(cola, hoja.PapelAnchoMm, hoja.PapelAltoMm);
            // Compensación del origen imprimible: el XPS se alinea con el borde
            // físico del papel, no con el área imprimible de la impresora.
            var compensar = perfil.CompensarAreaImprimible ? OrigenImprimible(cola, ticket) : new Vector(0, 0);
            var op = new OpcionesRender
            {
                AplicarCalibracion = true,
                CompensacionDip = compensar,
                Relleno = perfil.Relleno,
            };

            var visuales = salida.Select(p => _render.Dibujar(p, hoja, fuente, op)).ToList();
            // 1 visual = 1 página física: el tamaño se declara aquí y no se escala.
            var tamPagina = new Size(Unidades.MmADip(hoja.PapelAnchoMm), Unidades.MmADip(hoja.PapelAltoMm));

            // The job name is set before the writer is created from the queue.
            cola.CurrentJobSettings.Description = nombreTrabajo;
            var xps = PrintQueue.CreateXpsDocumentWriter(cola);
            xps.Write(new PaginadorVisual(visuales, tamPagina), ticket);
        }
        finally
        {
            cola?.Dispose();
        }
    }

    /// <summary>Imprime una hoja de calibración de una cara.</summary>
    public void ImprimirCalibracion(PerfilImpresion perfil, Cara cara)
    {
        var hoja = GeometriaHoja.DesdePerfil(perfil);
        var pagina = PaginaCalibracion.Crear(hoja, cara);
        // The calibration page goes through the same path, so the same size and scaling checks
        // apply. The profile calibration is applied as well, because AplicarCalibracion is always
        // true.
        Imprimir(new[] { pagina }, perfil, new FuenteSpec("Arial", 8), $"Calibración {cara}");
    }

    private static PrintQueue AbrirCola(string nombre)
    {
        // A blank name falls back to the default queue, and the caller disposes the returned
        // queue. The server stays with the queue it hosts.
        if (string.IsNullOrWhiteSpace(nombre))
            return LocalPrintServer.GetDefaultPrintQueue();
        return BuscarCola(new LocalPrintServer(), nombre)
            ?? throw new InvalidOperationException($"No se encontró la impresora \"{nombre}\". Revise Calibrar.");
    }

    /// <summary>
    /// The local or connected queue whose full name matches, ignoring case, or null. The queues
    /// that don't match are released at once; the caller disposes the one returned.
    /// </summary>
    public static PrintQueue? BuscarCola(PrintServer servidor, string nombre)
    {
        using var colas = servidor.GetPrintQueues(
            new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        var cola = colas.FirstOrDefault(q => string.Equals(q.FullName, nombre, StringComparison.OrdinalIgnoreCase));
        foreach (var otra in colas) if (otra != cola) otra.Dispose();
        return cola;
    }

    /// <summary>
    /// Construye y valida el ticket. Falla si el driver no acepta el tamaño exacto:
    /// así nunca se imprime escalado ni con página forzada. Todas las medidas van en DIP.
    /// </summary>
    private static PrintTicket TicketExacto(PrintQueue cola, double anchoMm, double altoMm)
    {
        var w = Unidades.MmADip(anchoMm);
        var h = Unidades.MmADip(altoMm);
        // Three millimetres is about 11.34 DIP. This absorbs rounding such as 8.5 × 13 in (215.9 ×
        // 330.2 mm) against a 216 × 330 mm profile.
        var tol = Unidades.MmADip(3); // tolerancia de 3 mm al comparar tamaños en DIP

        // The user ticket takes precedence over the default. It is cloned so the queue's own
        // ticket is not modified.
        var baseTicket = (cola.UserPrintTicket ?? cola.DefaultPrintTicket).Clone();
        // A size the driver declares within tolerance is preferred. Only if none exists is a
        // custom size requested.
        var tamPermitido = cola.GetPrintCapabilities(baseTicket).PageMediaSizeCapability?
            .FirstOrDefault(m =>
                m.Width.HasValue && m.Height.HasValue &&
                Math.Abs(m.Width.Value - w) <= tol && Math.Abs(m.Height.Value - h) <= tol);

        var deseado = new PrintTicket
        {
            PageMediaSize = tamPermitido ?? new PageMediaSize(w, h),
            PageOrientation = PageOrientation.Portrait,
            CopyCount = 1,
            Duplexing = Duplexing.OneSided,
            PageScalingFactor = 100,
        };
        var merged = cola.MergeAndValidatePrintTicket(baseTicket, deseado);
        var valido = merged.ValidatedPrintTicket;

        var real = valido.PageMediaSize;
        // The check runs only when the validated ticket reports both dimensions. If the driver
        // omits them, the job proceeds.
        if (real?.Width is { } aw && real.Height is { } ah &&
            (Math.Abs(aw - w) > tol || Math.Abs(ah - h) > tol))
        {
            throw new InvalidOperationException(
                $"La impresora «{cola.Name}» no aceptó el papel de {anchoMm:0.#} × {altoMm:0.#} mm " +
                $"(usaría {Unidades.DipAMm(aw):0.#} × {Unidades.DipAMm(ah):0.#} mm) y el texto saldría reducido o corrido.\n\n" +
                "Revise en Windows: Impresoras › " + cola.Name + " › Preferencias de impresión:\n" +
                "  • Tamaño de papel: Oficio / 8,5 × 13 in (o definido por el usuario 216 × 330 mm)\n" +
                "  • Reducir/Ampliar o «Ajustar a página»: DESACTIVADO (100 %)\n" +
                "  • Orientación vertical, sin «Sin márgenes».");
        }
        // A missing scaling factor is accepted. Only an explicit value other than 100 is rejected.
        if (valido.PageScalingFactor is { } esc && esc != 100)
        {
            throw new InvalidOperationException(
                $"La impresora «{cola.Name}» está configurada para escalar la impresión al {esc} %. " +
                "Desactive «Reducir/Ampliar» o «Ajustar a página» en Preferencias de impresión.");
        }
        return valido;
    }

    /// <summary>Origen del área imprimible en DIP: el contenido se corre para que el
    /// borde físico del papel quede en la esquina del XPS.</summary>
    private static Vector OrigenImprimible(PrintQueue cola, PrintTicket ticket)
    {
        var area = cola.GetPrintCapabilities(ticket).PageImageableArea;
        // The imageable origin is negated. For example, an origin of 16 DIP (about 4.23 mm) shifts
        // the content 16 DIP back toward the paper edge. With no area reported, nothing is
        // shifted.
        return area is null ? new Vector(0, 0) : new Vector(-area.OriginWidth, -area.OriginHeight);
    }
}

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Funciones que el notario puede prender o apagar.
/// </summary>
public sealed class OpcionesFunciones
{
    /// <summary>Lector de ortografía / Filólogo. Apagado por defecto.</summary>
    public bool Filologo { get; set; }

    /// <summary>Corrector ortográfico. Activo por defecto.</summary>
    public bool Ortografia { get; set; } = true;

    /// <summary>Corrector de tildes. Activo por defecto.</summary>
    public bool Tildes { get; set; } = true;

    /// <summary>Rótulos de progreso animados. Activos por defecto.</summary>
    public bool Animaciones { get; set; } = true;

    /// <summary>Sonido al imprimir. Activo por defecto.</summary>
    public bool SonidoImpresion { get; set; } = true;

    /// <summary>Impresora virtual de PDF. Apagada por defecto.</summary>
    public bool ImpresoraPdf { get; set; }
}

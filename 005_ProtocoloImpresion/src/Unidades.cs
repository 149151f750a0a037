namespace Protocolo.Impresion;

/// <summary>
/// Conversión de unidades para escalado exacto.
/// El sistema XPS trabaja en DIP (96 por pulgada); la conversión se hace con
/// la constante exacta 25,4 mm = 1 pulgada para no acumular desfases.
/// </summary>
public static class Unidades
{
    /// <summary>
    /// One millimetre is 96/25.4 ≈ 3.7795 DIP, so 216 mm becomes 816.38 DIP.
    /// </summary>
    public const double DipPorMm = 96.0 / 25.4;
    public const double DipPorPt = 96.0 / 72.0;

    public static double MmADip(double mm) => mm * DipPorMm;
    public static double DipAMm(double dip) => dip / DipPorMm;
    public static double PtADip(double pt) => pt * DipPorPt;
}

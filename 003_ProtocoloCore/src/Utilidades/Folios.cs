using Protocolo.Core.Dominio;

namespace Protocolo.Core.Utilidades;

/// <summary>Rango de folios del acta de autorización: «17F-19F», «17V-19F».
/// Letra F = frente, V = vuelto. Centraliza el formato para que el formulario
/// y la constancia imprimible nunca diverjan.</summary>
public static class Folios
{
    public static string Letra(Cara c) => c == Cara.Frente ? "F" : "V";

    public static string Formatear(int folioIni, Cara caraIni, int folioFin, Cara caraFin)
        => $"{folioIni}{Letra(caraIni)}-{folioFin}{Letra(caraFin)}";
}

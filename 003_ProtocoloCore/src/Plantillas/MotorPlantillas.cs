using System.Text.RegularExpressions;

namespace Protocolo.Core.Plantillas;

/// <summary>Plantillas de texto con campos <c>{Campo}</c>. Mezcla lo que el
/// notario escribe en cada escritura (nombres, cédulas, montos...) con una
/// redacción que ya existe y solo hay que rellenar.</summary>
public static partial class MotorPlantillas
{
    // Solo letras (con acento/ñ), dígitos y guion bajo dentro de las llaves.
    [GeneratedRegex(@"\{([A-Za-zÁÉÍÓÚáéíóúÑñ0-9_]+)\}")]
    private static partial Regex CampoRegex();

    /// <summary>Campos distintos de la plantilla, en orden de aparición.</summary>
    public static IReadOnlyList<string> Campos(string contenido)
        => CampoRegex().Matches(contenido ?? "").Select(m => m.Groups[1].Value).Distinct().ToList();

    /// <summary>Sustituye cada campo por su valor. Los campos sin valor quedan
    /// tal cual («{Campo}») para que se noten en el borrador y no desaparezcan
    /// en silencio.</summary>
    public static string Rellenar(string contenido, IReadOnlyDictionary<string, string> valores)
        => CampoRegex().Replace(contenido ?? "", m =>
            valores.TryGetValue(m.Groups[1].Value, out var v) && !string.IsNullOrWhiteSpace(v)
                ? v
                : m.Value);

    /// <summary>Nombre amigable de un campo: «ComparecienteNombre» →
    /// «Compareciente nombre», «FechaLarga» → «Fecha larga», «MontoTexto» →
    /// «Monto texto»...</summary>
    public static string Etiqueta(string campo)
    {
        var s = Regex.Replace(campo, "(?<=[a-záéíóúñ0-9])(?=[A-ZÁÉÍÓÚÑ])", " ").Replace('_', ' ');
        return s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..].ToLower();
    }
}

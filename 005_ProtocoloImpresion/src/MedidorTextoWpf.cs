/*
 * Builds and measures WPF text for the layout engine, which works in millimetres. AnchoMm builds
 * the same FormattedText that drawing uses and converts its width, trailing spaces included, from
 * DIP.
 */
using System.Globalization;
using Protocolo.Core.Motor;
using System.Windows;
using System.Windows.Media;

namespace Protocolo.Impresion;

/// <summary>Adaptador del motor (mm) sobre DirectWrite/WPF (DIP). 1 mm = 96/25.4 dip.</summary>
public sealed class MedidorTextoWpf : IMedidorTexto
{
    public static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-CR");

    public double AnchoMm(string texto, FuenteSpec fuente)
    {
        var ft = Crear(texto, fuente, Brushes.Black);
        return Unidades.DipAMm(ft.WidthIncludingTrailingWhitespace);
    }

    public static Typeface Tipo(FuenteSpec fuente) => new(
        new FontFamily(fuente.Nombre), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// A fixed culture, no trimming and 1.0 pixels per DIP keep measuring and drawing consistent.
    /// </summary>
    public static FormattedText Crear(string texto, FuenteSpec fuente, Brush color)
        => new(texto, Cultura, FlowDirection.LeftToRight, Tipo(fuente),
               Unidades.PtADip(fuente.TamanoPt), color, 1.0)
        {
            Trimming = TextTrimming.None
        };
}

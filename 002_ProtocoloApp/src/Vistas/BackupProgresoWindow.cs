using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Protocolo.App.Infraestructura;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Protocolo.App.Vistas;

/// <summary>
/// Ventana flotante de progreso que se muestra mientras corre un respaldo automático:
/// fondo transparente, tarjeta redondeada con sombra, anillo azul giratorio, el título,
/// la fecha del respaldo y un renglón de estado.
///
/// No bloquea al usuario: si el respaldo tarda unos segundos, sigue trabajando con
/// normalidad. Apenas termina, la ventana se cierra sola.
/// </summary>
public sealed class BackupProgresoWindow : Window
{
    private readonly TextBlock _paso;

    public BackupProgresoWindow(Window? duenio, string titulo, DateTime fecha)
    {
        Owner = duenio is { IsLoaded: true } ? duenio : null;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = Owner is null;
        Topmost = Owner is null;

        // Anillo azul giratorio.
        var arco = new Ellipse
        {
            Width = 54,
            Height = 54,
            StrokeThickness = 6,
            Stroke = new LinearGradientBrush(
                Color.FromRgb(0x1F, 0x6F, 0xE0),
                Color.FromArgb(0x10, 0x1F, 0x6F, 0xE0), 0),
            StrokeDashArray = new DoubleCollection { 6, 3 },
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        arco.Loaded += (_, _) =>
        {
            var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
            { RepeatBehavior = RepeatBehavior.Forever };
            ((RotateTransform)arco.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, spin);
        };

        _paso = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x64, 0x75)),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var tarjeta = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(34, 26, 34, 24),
            Margin = new Thickness(16),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDA, 0xE3)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.25
            }
        };
        var panel = new StackPanel { Width = 320 };
        panel.Children.Add(arco);
        panel.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x68)),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = ServicioBackup.Fecha12(fecha),
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });
        panel.Children.Add(_paso);
        tarjeta.Child = panel;
        Content = tarjeta;
    }

    /// <summary>Reporta el renglón de estado que se muestra bajo la fecha.</summary>
    public IProgress<string> Progreso => new Progress<string>(t => _paso.Text = t);

    /// <summary>
    /// Muestra la ventana mientras corre <paramref name="tarea"/>; al terminar se cierra sola.
    /// </summary>
    public static async Task<T> MostrarMientrasAsync<T>(
        Window duenio, string titulo, DateTime fecha,
        Func<IProgress<string>, Task<T>> tarea)
    {
        var hud = new BackupProgresoWindow(duenio, titulo, fecha);
        hud.Show();
        try
        {
            return await tarea(hud.Progreso);
        }
        finally
        {
            hud.Close();
        }
    }
}

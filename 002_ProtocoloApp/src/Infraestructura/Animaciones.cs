/*
 * Adds scale, lift and fade animations to window buttons whose style is one of three named
 * application resources, and a fade-and-slide to context menus when they open. Registrar installs
 * class-wide handlers for pointer enter, leave, press and release and for menu opening, while
 * Entrada staggers the buttons under a given root into view. Hover and entrance animate the same
 * Scale+Translate group, which Transformaciones creates on each button the first time it is
 * needed. Every path is gated by Activas.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Protocolo.App.Infraestructura
{
    /// <summary>
    /// Micro-dinámicas de la interfaz. Tres piezas, sobre controles del propio
    /// .xaml (sin tocar sus plantillas):
    ///  · hover/clic en los botones del menú, vía un handler de clase por estilo;
    ///  · entrada con stagger de los botones al abrir la ventana con sus transformaciones;
    ///  · aparición animada de los menús contextuales al abrirse.
    /// Funciones.Animaciones manda, y al desactivarlo se anula la transform residual.
    /// </summary>
    public static class Animaciones
    {
        // Estilos "de menú" (botones de ventana, no los de formulario).
        private static readonly string[] Estilos = { "BotonMac", "BotonLateral", "BotonCinta" };
        /// <summary>
        /// RegisterClassHandler adds a new handler on every call, so without this flag a second
        /// Registrar would make each animation start twice.
        /// </summary>
        private static bool _registrado;

        /// <summary>
        /// Needs both the app's feature switch and the system client-area animation setting. It is
        /// read on each event, so a change takes effect without registering again.
        /// </summary>
        private static bool Activas => Funciones.Actual.Animaciones && SystemParameters.ClientAreaAnimation;

        public static void Registrar()
        {
            if (_registrado) return;
            _registrado = true;

            // A negative Y moves the button up, so hover grows it to 106% and lifts it 2 px.
            EventManager.RegisterClassHandler(typeof(Button), UIElement.MouseEnterEvent,
                new MouseEventHandler((s, _) => Escalar(s, 1.06, -2)));
            EventManager.RegisterClassHandler(typeof(Button), UIElement.MouseLeaveEvent,
                new MouseEventHandler((s, _) => Escalar(s, 1, 0)));
            // A press shrinks the button to 92% on the fast path. Release returns it to the hover
            // state, since the pointer is still over the button.
            EventManager.RegisterClassHandler(typeof(Button), UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((s, _) => Escalar(s, .92, 0, rapido: true)));
            EventManager.RegisterClassHandler(typeof(Button), UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler((s, _) => Escalar(s, 1.06, -2)));

            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler(MenuAbierto));
        }

        /// <summary>
        /// A button matches only when its Style is the very instance found under one of the names.
        /// A style based on one of them, or a style that cannot be found, does not match.
        /// </summary>
        private static bool EsDelMenu(object s) =>
            s is Button b && b.Style is { } st && Estilos.Any(k => Application.Current.TryFindResource(k) is Style a && ReferenceEquals(a, st));

        /// <summary>Obtiene (o crea) Scale+Translate como TransformGroup sobre el botón.</summary>
        private static (ScaleTransform escala, TranslateTransform desp) Transformaciones(UIElement e)
        {
            // An existing group is reused only when it holds exactly a Scale followed by a
            // Translate. Any other RenderTransform is replaced.
            if (e.RenderTransform is TransformGroup g && g.Children.Count == 2 &&
                g.Children[0] is ScaleTransform sc && g.Children[1] is TranslateTransform tr)
                return (sc, tr);
            var nuevaEscala = new ScaleTransform(1, 1);
            var nuevoDesp = new TranslateTransform();
            // A centred origin makes the scaling grow from the middle rather than from the
            // top-left corner.
            e.RenderTransformOrigin = new Point(.5, .5);
            e.RenderTransform = new TransformGroup { Children = { nuevaEscala, nuevoDesp } };
            return (nuevaEscala, nuevoDesp);
        }

        private static void Escalar(object s, double factor, double subir, bool rapido = false)
        {
            if (!EsDelMenu(s)) return;
            var b = (Button)s;
            if (!Activas)
            {
                // When animations are off, dropping the group clears any scale or lift left over
                // from an earlier animation.
                if (b.RenderTransform is TransformGroup) b.RenderTransform = Transform.Identity;
                return;
            }
            var (escala, desp) = Transformaciones(b);
            // Press takes 90 ms with a quadratic ease. Other changes take 260 ms with a BackEase
            // that slightly overshoots the target before settling.
            TimeSpan d = TimeSpan.FromMilliseconds(rapido ? 90 : 260);
            IEasingFunction ease = rapido
                ? new QuadraticEase { EasingMode = EasingMode.EaseOut }
                : new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .6 };
            // These animations have no From value, so they start from the current animated value.
            // An interrupted hover therefore continues without a jump.
            escala.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(factor, d) { EasingFunction = ease });
            escala.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(factor, d) { EasingFunction = ease });
            desp.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(subir, d) { EasingFunction = ease });
        }

        /// <summary>Llamado al cargar cada ventana: escalona la entrada de sus botones.</summary>
        public static void Entrada(DependencyObject raiz)
        {
            if (!Activas) return;
            int i = 0;
            foreach (var b in Botones(raiz))
            {
                // Hidden buttons are skipped without using a stagger slot.
                if (!b.IsVisible) continue;
                var (escala, desp) = Transformaciones(b);
                // Example: the fourth visible button (i = 3) waits 90 ms and finishes at 470 ms.
                TimeSpan espera = TimeSpan.FromMilliseconds(30 * i++);
                var dur = new Duration(TimeSpan.FromMilliseconds(380));
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .5 };
                Aparecer(b, espera, dur.TimeSpan);
                // Grows from 60% and rises from 8 px below. The end values match the resting state
                // that hover returns to.
                escala.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.6, 1, dur) { BeginTime = espera, EasingFunction = ease });
                escala.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.6, 1, dur) { BeginTime = espera, EasingFunction = ease });
                desp.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, dur) { BeginTime = espera, EasingFunction = ease });
            }
        }

        private static void Aparecer(UIElement e, TimeSpan espera, TimeSpan dur)
        {
            // FillBehavior.Stop releases Opacity once the animation ends, so it returns to its
            // base value.
            var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            // Keeping opacity at 0 from time zero stops the element from showing at full opacity
            // during its delay.
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(espera)));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(espera + dur)));
            e.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private static System.Collections.Generic.IEnumerable<Button> Botones(DependencyObject raiz)
        {
            // Depth-first search. The search does not go into a matching button, but it does go
            // into any button that does not match.
            int n = VisualTreeHelper.GetChildrenCount(raiz);
            for (int i = 0; i < n; i++)
            {
                var hijo = VisualTreeHelper.GetChild(raiz, i);
                if (hijo is Button b && EsDelMenu(b)) yield return b;
                else foreach (var d in Botones(hijo)) yield return d;
            }
        }

        /// <summary>Menú contextual: fundido + resbalón con stagger entre sus ítems.</summary>
        private static void MenuAbierto(object sender, RoutedEventArgs e)
        {
            // The whole menu fades in over 160 ms. Stop then releases the opacity.
            if (!Activas || sender is not ContextMenu menu) return;
            menu.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { FillBehavior = FillBehavior.Stop });
            int i = 0;
            // Only items that are elements are animated, and the other items are skipped.
            foreach (var item in menu.Items.OfType<FrameworkElement>())
            {
                // A new transform on each opening replaces whatever RenderTransform the item had
                // and starts it 10 px to the left.
                var desp = new TranslateTransform(-10, 0);
                item.RenderTransform = desp;
                // Example: the sixth item (i = 5) starts at 110 ms and finishes sliding at 330 ms.
                TimeSpan espera = TimeSpan.FromMilliseconds(22 * i++);
                var dur = new Duration(TimeSpan.FromMilliseconds(220));
                desp.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-10, 0, dur) { BeginTime = espera, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                Aparecer(item, espera, dur.TimeSpan);
            }
        }
    }
}

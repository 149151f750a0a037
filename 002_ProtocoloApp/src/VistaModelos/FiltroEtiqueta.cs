using Protocolo.App.Infraestructura;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.VistaModelos
{
    /// <summary>Etiqueta del panel lateral: un clic filtra las escrituras que la llevan.</summary>
    public sealed class FiltroEtiqueta : ObservableObject
    {
        private bool _activa;

        /// <summary>
        /// Colours come from the name once, here; Nombre never changes, so Color and Fondo cannot
        /// drift from it.
        /// </summary>
        public FiltroEtiqueta(string nombre)
        {
            Nombre = nombre;
            (Color, Fondo) = EtiquetasUtil.Colores(nombre);
        }

        public string Nombre { get; }
        /// <summary>Color del texto de la etiqueta en la lista.</summary>
        public string Color { get; }
        /// <summary>Fondo de tinte para el texto de la etiqueta.</summary>
        public string Fondo { get; }
        /// <summary>
        /// The only mutable state, so a filter can be switched on or off without rebuilding the
        /// tag.
        /// </summary>
        public bool Activa { get => _activa; set => Set(ref _activa, value); }
    }
}

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Protocolo.App.VistaModelos
{
    /// <summary>Base de los modelos de vista: avisa a WPF de cada propiedad que cambia.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string? nombre) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));

        /// <summary>Asigna y avisa solo si el valor cambió.</summary>
        protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? nombre = null)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
            campo = valor;
            OnPropertyChanged(nombre);
            return true;
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;
using Protocolo.Data;

namespace Protocolo.App.Vistas;

/// <summary>
/// «Administrar impresoras»: los perfiles de impresión guardados. Se pueden usar, copiar
/// (para otra impresora), editar sus medidas, marcar como predeterminado y eliminar.
/// </summary>
public sealed class ImpresorasWindow : Window
{
    private readonly ListBox _lista = new() { MinHeight = 220 };
    private readonly TextBlock _aviso = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Guid _enUso;

    /// <summary>El perfil elegido con «Usar»; null = seguir con el que estaba.</summary>
    public Guid? PerfilActivoId { get; private set; }

    public ImpresorasWindow(Window duenio, Guid perfilActivoId)
    {
        _enUso = perfilActivoId;
        Title = "Impresoras configuradas";
        Owner = duenio;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var raiz = new StackPanel { Margin = new Thickness(16) };
        raiz.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Text = "Cada perfil guarda la impresora, el papel y las medidas calibradas. ★ = predeterminado."
        });
        raiz.Children.Add(_lista);
        raiz.Children.Add(_aviso);
        var botones = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        Boton(botones, "Usar", p =>
        {
            // The main window uses protocol-paper profiles only; a testimony profile is chosen when printing one.
            if (p.Tipo == TipoHoja.Testimonio) _aviso.Text = "Los perfiles de testimonio se eligen al imprimir el testimonio.";
            else { PerfilActivoId = p.Id; Close(); }
            return Task.CompletedTask;
        });
        Boton(botones, "Editar medidas…", EditarAsync);
        Boton(botones, "Agregar copia…", AgregarAsync);
        Boton(botones, "Predeterminado", async p => { await Servicios.Datos.MarcarPredeterminadoAsync(p.Id); await CargarAsync(p.Id); });
        Boton(botones, "Eliminar", EliminarAsync);
        botones.Children.Add(new Button { Content = "Cerrar", IsCancel = true, Padding = new Thickness(12, 5, 12, 5) });
        raiz.Children.Add(botones);
        Content = raiz;

        Loaded += async (_, _) => await CargarAsync(perfilActivoId);
    }

    private PerfilImpresion? Seleccionado => (_lista.SelectedItem as ListBoxItem)?.Tag as PerfilImpresion;

    private void Boton(Panel panel, string texto, Func<PerfilImpresion, Task> accion)
    {
        var b = new Button { Content = texto, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += async (_, _) =>
        {
            if (Seleccionado is not { } p) { _aviso.Text = "Elija un perfil de la lista."; return; }
            try { await accion(p); }
            catch (Exception ex)
            {
                Bitacora.Error("Impresoras: " + texto, ex);
                _aviso.Text = ex.Message;
            }
        };
        panel.Children.Add(b);
    }

    private async Task CargarAsync(Guid? seleccionar)
    {
        _lista.Items.Clear();
        foreach (var p in await Servicios.Datos.PerfilesAsync())
        {
            var item = new ListBoxItem
            {
                Tag = p, Padding = new Thickness(6, 4, 6, 4),
                FontWeight = p.Id == _enUso ? FontWeights.SemiBold : FontWeights.Normal,
                Content = $"{(p.Predeterminado ? "★ " : "")}{p.Nombre}  ·  {(p.Tipo == TipoHoja.Testimonio ? "testimonio" : "protocolo")}  ·  " +
                          $"{(string.IsNullOrEmpty(p.Impresora) ? "impresora predeterminada" : p.Impresora)}" +
                          (p.Id == _enUso ? "  (en uso)" : "")
            };
            _lista.Items.Add(item);
            if (p.Id == seleccionar) _lista.SelectedItem = item;
        }
    }

    private async Task EditarAsync(PerfilImpresion p)
    {
        if (new MedidasWindow(this, p).ShowDialog() != true) return;
        await Servicios.Datos.GuardarAsync(p);
        await CargarAsync(p.Id);
        _aviso.Text = $"Medidas de «{p.Nombre}» guardadas.";
    }

    private async Task AgregarAsync(PerfilImpresion p)
    {
        // The copy is stored only if its measures are accepted; there the name and printer change.
        var copia = ServicioDatos.Copiar(p, "Copia de " + p.Nombre, p.Impresora);
        if (new MedidasWindow(this, copia).ShowDialog() != true) return;
        await Servicios.Datos.GuardarAsync(copia);
        await CargarAsync(copia.Id);
        _aviso.Text = $"Perfil «{copia.Nombre}» agregado.";
    }

    private async Task EliminarAsync(PerfilImpresion p)
    {
        if (MessageBox.Show(this, $"¿Eliminar el perfil «{p.Nombre}»?", Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The data layer refuses to delete the last profile and explains why.
        await Servicios.Datos.EliminarPerfilAsync(p.Id);
        await CargarAsync(null);
        _aviso.Text = $"Perfil «{p.Nombre}» eliminado.";
    }
}

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.Vistas;

/// Calculadora auxiliar: un número, monto, fecha o fecha —y hora— escritos en palabras.
public partial class NumerosLetrasWindow : Window
{
    private static readonly string[] Tipos =
    {
        "Número", "Monto en colones", "Monto en dólares", "Fecha", "Fecha y hora",
    };

    /// Lo que queda en el resultado al salir: el texto a insertar.
    public string Resultado => TxtResultado.Text;

    public NumerosLetrasWindow(Window duenio, string inicial = "")
    {
        InitializeComponent();
        Owner = duenio;
        CmbTipo.ItemsSource = Tipos;
        // ItemsSource must be set first; choosing index 0 fires SelectionChanged, and setting the
        // text below recomputes using the initial value.
        CmbTipo.SelectedIndex = 0;
        TxtEntrada.Text = inicial;
        Loaded += (_, _) =>
        {
            TxtEntrada.Focus();
            TxtEntrada.SelectAll();
        };
    }

    private void Cambio(object sender, RoutedEventArgs e) => Calcular();

    /// Vuelve a convertir la entrada según el modo elegido.
    private void Calcular()
    {
        // Handlers wired in the XAML can run while InitializeComponent is still assigning fields,
        // so controls may be null until it finishes.
        if (TxtResultado is null || CmbTipo is null)
        {
            return;
        }
        string texto = TxtEntrada.Text.Trim();
        string letras;
        // Gender only affects the plain-number mode.
        Genero genero = ChkFemenino.IsChecked == true ? Genero.Femenino : Genero.Masculino;
        try
        {
            letras = CmbTipo.SelectedIndex switch
            {
                1 => NumeroALetras.IntentarLeer(texto, out decimal colones)
                    ? NumeroALetras.Monto(colones, "colón", "colones", "céntimos", true)
                    : "",
                2 => NumeroALetras.IntentarLeer(texto, out decimal dolares)
                    ? NumeroALetras.Monto(dolares, "dólar", "dólares", "centavos", true)
                    : "",
                3 => LeerFecha(texto) is DateTime fecha
                    ? FechaALetras.Fecha(fecha, true)
                    : "",
                4 => LeerFecha(texto) is DateTime fechaHora
                    ? FechaALetras.FechaHora(fechaHora)
                    : "",
                _ => NumeroALetras.IntentarLeer(texto, out decimal n)
                    ? NumeroSimple(n, genero)
                    : "",
            };
        }
        catch (Exception ex)
        {
            // A failed conversion shows its message as the result.
            letras = ex.Message;
        }
        if (ChkMayusculas.IsChecked == true)
        {
            letras = letras.ToUpper(CultureInfo.GetCultureInfo("es-CR"));
        }
        TxtResultado.Text = letras;
    }

    /// Un número escrito en palabras, con la parte decimal —si la hay— como número aparte.
    private static string NumeroSimple(decimal n, Genero g)
    {
        // Truncation is toward zero, so -3.25 gives -3 with fraction 0.25, and -0.5 keeps its sign
        // by hand. Values beyond the long range throw, and Calcular shows the message.
        long entero = (long)Math.Truncate(n);
        string letras = (n < 0 && entero == 0 ? "menos " : "") + NumeroALetras.Convertir(entero, g, false);
        decimal fraccion = Math.Abs(n - entero);
        if (fraccion > 0)
        {
            // Invariant culture guarantees '.' as separator. Only trailing zeros are trimmed, so
            // 12.050 yields digits "05", each read separately.
            string digitos = fraccion.ToString(CultureInfo.InvariantCulture).Split('.')[1].TrimEnd('0');
            letras += " punto " + string.Join(" ", digitos.Select(ch =>
                NumeroALetras.Convertir(ch - '0', Genero.Masculino, false)));
        }
        return letras;
    }

    /// La fecha escrita —en los formatos de Costa Rica o ISO—, o nada si no se reconoce.
    private static DateTime? LeerFecha(string s)
    {
        CultureInfo cr = CultureInfo.GetCultureInfo("es-CR");
        string[] formatos =
        {
            "d/M/yyyy", "d/M/yyyy H:mm", "d-M-yyyy", "d-M-yyyy H:mm",
            "yyyy-MM-dd", "yyyy-MM-dd H:mm",
        };
        // Explicit day-first formats are tried before the general es-CR parse.
        if (DateTime.TryParseExact(s, formatos, cr, DateTimeStyles.None, out DateTime fecha)
            || DateTime.TryParse(s, cr, DateTimeStyles.None, out fecha))
        {
            return fecha;
        }
        return null;
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(TxtResultado.Text))
        {
            Clipboard.SetText(TxtResultado.Text);
        }
    }

    private void Insertar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtResultado.Text))
        {
            return;
        }
        // This closes the dialog; the caller then reads Resultado.
        DialogResult = true;
    }
}

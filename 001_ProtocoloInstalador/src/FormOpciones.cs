/*
 * Modal dialog shown when an installation already exists, letting the user choose to reinstall,
 * uninstall or cancel. Every button uses the same Click handler built in Boton, which stores its
 * choice in Opcion, sets DialogResult to OK and closes the form. The caller therefore reads Opcion
 * after ShowDialog, not the dialog result. Closing the window without pressing a button leaves the
 * default Cancelar.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Protocolo.Instalador;

internal enum Opcion { Cancelar, Reinstalar, Desinstalar }

/// <summary>
/// Qué hacer cuando el paquete se ejecuta y la app ya está instalada:
/// reinstalar/actualizar, desinstalar o cancelar.
/// </summary>
internal sealed class FormOpciones : Form
{
    /// <summary>
    /// Read by the caller once the dialog has closed; only the button handlers change it.
    /// </summary>
    public Opcion Opcion { get; private set; } = Opcion.Cancelar;

    public FormOpciones(Instalacion inst, string versionNueva)
    {
        Text = Program.Titulo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Coordinates and sizes below are in pixels at 96 DPI; Dpi scaling enlarges them on
        // higher-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        ClientSize = new Size(520, 230);

        // The icon is optional: without the embedded resource, the form gets neither a window icon
        // nor the picture.
        using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Icono.ico"))
        {
            if (iconStream != null)
            {
                var ico = new Icon(iconStream);
                Icon = ico;
                Controls.Add(new PictureBox
                {
                    Image = new Icon(ico, 64, 64).ToBitmap(),
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    Location = new Point(20, 22),
                    Size = new Size(72, 72)
                });
            }
        }

        // A null or empty version drops its part of the message. For example, Version "2.1.0"
        // gives " (versión 2.1.0)", while an empty installer version leaves only the first
        // sentence.
        var verActual = string.IsNullOrEmpty(inst.Version) ? "" : $" (versión {inst.Version})";
        var verNueva = string.IsNullOrEmpty(versionNueva) ? "" : $"\nEste instalador trae la versión {versionNueva}.";

        Controls.Add(new Label
        {
            Text = "Nuevo Protocolo ya está instalado",
            Font = new Font("Segoe UI Semibold", 13F),
            ForeColor = Color.FromArgb(31, 58, 104),
            AutoSize = true,
            Location = new Point(108, 24)
        });
        Controls.Add(new Label
        {
            Text = $"Este equipo ya tiene Nuevo Protocolo{verActual}.{verNueva}" +
                   "\n\n¿Qué desea hacer?",
            AutoSize = false,
            Location = new Point(110, 60),
            Size = new Size(395, 95)
        });

        var barra = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            BackColor = Color.FromArgb(244, 246, 250)
        };
        Controls.Add(barra);

        var btnReinstalar = Boton("Reinstalar / actualizar", 186, Opcion.Reinstalar);
        btnReinstalar.BackColor = Color.FromArgb(31, 58, 104);
        btnReinstalar.ForeColor = Color.White;
        btnReinstalar.FlatStyle = FlatStyle.Flat;
        btnReinstalar.FlatAppearance.BorderSize = 0;

        var btnDesinstalar = Boton("Desinstalar", 120, Opcion.Desinstalar);
        var btnCancelar = Boton("Cancelar", 100, Opcion.Cancelar);

        // Buttons are placed right to left with a 20 px margin and 10 px gaps. With a width of
        // 520, Cancelar starts at x 400, Desinstalar at 270 and Reinstalar at 74. A y of 14
        // centres the 34 px buttons in the 62 px bar.
        btnCancelar.Location = new Point(ClientSize.Width - 20 - btnCancelar.Width, 14);
        btnDesinstalar.Location = new Point(btnCancelar.Left - 10 - btnDesinstalar.Width, 14);
        btnReinstalar.Location = new Point(btnDesinstalar.Left - 10 - btnReinstalar.Width, 14);

        barra.Controls.AddRange(new Control[] { btnReinstalar, btnDesinstalar, btnCancelar });

        // Enter and Escape click these buttons, so they pass through the same handlers and give
        // Reinstalar and Cancelar.
        AcceptButton = btnReinstalar;
        CancelButton = btnCancelar;
    }

    /// <summary>
    /// Every button gets a fixed height of 34. The lambda captures the button's own choice, so each
    /// button records a different Opcion.
    /// </summary>
    private Button Boton(string texto, int ancho, Opcion opcion)
    {
        var b = new Button
        {
            Text = texto,
            Size = new Size(ancho, 34),
            UseVisualStyleBackColor = false,
            BackColor = Color.White
        };
        b.Click += (_, _) =>
        {
            Opcion = opcion;
            DialogResult = DialogResult.OK;
            Close();
        };
        return b;
    }
}

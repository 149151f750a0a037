using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Las cuatro maneras de verse el programa. La paleta entera viaja dentro de
/// los recursos de la aplicacion: no hace falta cambiar cada color en el
/// XAML el dia que aparezca otra.
/// </summary>
public enum Tema { Mac, Dev, Aqua, Verso }

/// <summary>Si los grupos de opciones van en horizontal (pestañas) o vertical (lista con barra lateral).</summary>
public enum Navegacion { Horizontal, Vertical }

/// <summary>
/// All state is static and shared by every window. Aplicar writes into
/// Application.Current.Resources, so it needs the running WPF application.
/// </summary>
public static class ServicioTema
{
    public static Tema Actual { get; private set; } = Tema.Mac;

    /// <summary>Se dispara al cambiar el tema, para que el resto de la interfaz se reconstruya.</summary>
    public static event Action? Cambiado;

    /// <summary>
    /// Si los grupos de opciones se ven como pestañas a lo ancho o como una
    /// lista vertical con su barra lateral de color. Es una preferencia POR
    /// TEMA — un tema puede quererla en vertical aunque el resto de los
    /// temas queden horizontales.
    /// </summary>
    public static Navegacion NavegacionDe(Tema tema)
    {
        // Loaded from disk once, on first use, and kept in memory afterwards.
        _navegacion ??= LeerNavegacion();
        // A theme with no saved entry is Horizontal.
        return _navegacion.TryGetValue(tema, out var n) ? n : Navegacion.Horizontal;
    }

    /// <summary>La navegacion del tema en uso. Para guardarla por tema se usa <see cref="FijarNavegacion"/>.</summary>
    public static Navegacion NavegacionActual => NavegacionDe(Actual);

    /// <summary>Guarda la navegacion de un tema y la recuerda para la proxima vez.</summary>
    public static void FijarNavegacion(Tema tema, Navegacion navegacion)
    {
        _navegacion ??= LeerNavegacion();
        // The in-memory value changes even if the write below fails, so the choice lasts until the
        // program closes.
        _navegacion[tema] = navegacion;
        try
        {
            Directory.CreateDirectory(RutasApp.CarpetaDatos);
            // Rewrites the whole file with one "Tema=Navegacion" line per known theme. This is the
            // format LeerNavegacion parses.
            File.WriteAllLines(ArchivoNavegacion, _navegacion.Select(kv => $"{kv.Key}={kv.Value}"));
        }
        catch { }

        // Only the theme in use needs the interface rebuilt now. Other themes pick the value up on
        // their next Aplicar.
        if (tema == Actual)
            Cambiado?.Invoke();   // con otro tema en uso el cambio no se nota aqui
    }

    private static Dictionary<Tema, Navegacion>? _navegacion;
    private static string ArchivoNavegacion => Path.Combine(RutasApp.CarpetaDatos, "navegacion.txt");

    private static Dictionary<Tema, Navegacion> LeerNavegacion()
    {
        var datos = new Dictionary<Tema, Navegacion>();
        try
        {
            if (File.Exists(ArchivoNavegacion))
            {
                foreach (var linea in File.ReadAllLines(ArchivoNavegacion))
                {
                    // Lines without exactly one '=' or with unknown names are skipped. Names
                    // ignore case, and a later line for the same theme wins.
                    var partes = linea.Split('=');
                    if (partes.Length == 2
                        && Enum.TryParse<Tema>(partes[0].Trim(), true, out var tema)
                        && Enum.TryParse<Navegacion>(partes[1].Trim(), true, out var nav))
                    {
                        datos[tema] = nav;
                    }
                }
            }
        }
        catch { /* preferencia ilegible: se usa la predeterminada */ }
        return datos;
    }

    private static string Archivo => Path.Combine(RutasApp.CarpetaDatos, "tema.txt");

    /// <summary>Lee el tema guardado por el usuario. Si no hay ninguno, "mac".</summary>
    public static Tema Cargar()
    {
        try
        {
            // The file holds the enum name as written by Guardar, compared ignoring case and
            // surrounding whitespace.
            if (File.Exists(Archivo)
                && Enum.TryParse<Tema>(File.ReadAllText(Archivo).Trim(), ignoreCase: true, out var tema))
            {
                return tema;
            }
        }
        catch { /* preferencia ilegible: se usa el predeterminado */ }
        return Tema.Mac;
    }

    public static void Guardar(Tema tema)
    {
        try
        {
            Directory.CreateDirectory(RutasApp.CarpetaDatos);
            File.WriteAllText(Archivo, tema.ToString());
        }
        catch { /* la preferencia no debe impedir usar el programa */ }
    }

    /// <summary>
    /// Actual is set before the resources and the event, so Cambiado handlers already read the new
    /// theme. Entries are only assigned, never removed, so every theme must supply the same keys,
    /// or a key from the previous theme stays in effect.
    /// </summary>
    public static void Aplicar(Tema tema)
    {
        Actual = tema;
        var recursos = Application.Current.Resources;
        foreach (var (clave, color) in Paleta(tema))
            recursos[clave] = color;
        // La forma (no el color) tambien cambia de un tema a otro: el dock de
        // Aqua se despega de los bordes de la ventana y el resto queda igual.
        foreach (var (clave, valor) in Forma(tema))
            recursos[clave] = valor;
        // Fired last, after both colours and shape are in place.
        Cambiado?.Invoke();
    }

    /// <summary>Los colores de cada tema. Cada uno es un diccionario entero — cambiarlo no toca el XAML.</summary>
    public static IReadOnlyDictionary<string, Brush> Paleta(Tema tema) => tema switch
    {
        Tema.Mac => Mac(),
        Tema.Dev => Dev(),
        Tema.Aqua => Aqua(),
        Tema.Verso => Verso(),
        _ => Mac()
    };

    /// <summary>
    /// Lo que define la forma de la interfaz en cada tema, aparte del color:
    /// las cintas pegadas a los bordes, o en Aqua el dock flotante de
    /// iconos. Una clave por dimension, todas con el mismo prefijo para
    /// encontrarlas.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Forma(Tema tema)
    {
        // Three layers: per-theme base, then values common to all themes, then Aqua's overrides.
        // The base and common keys do not overlap, and Aqua only replaces existing ones, so every
        // theme yields the same key set that Aplicar relies on.
        var forma = FormaBase(tema);

        // Los valores comunes; Aqua pisa algunos mas abajo.
        forma["TemaCintaAlineacion"] = HorizontalAlignment.Stretch;
        // Alpha 00 in #AARRGGBB draws nothing. These keys exist so the XAML always finds a value,
        // even where a theme shows no effect.
        forma["TemaCintaBrillo"] = S("#00FFFFFF");
        forma["TemaSombraCinta"] = Sombra(0, 0, 0);
        forma["TemaHoverRadio"] = new CornerRadius(10);
        forma["TemaHoverBorde"] = S("#00FFFFFF");
        forma["TemaGrupoVisible"] = Visibility.Visible;
        forma["TemaEstadoMargen"] = new Thickness(0);
        forma["TemaEstadoRadio"] = new CornerRadius(0);

        // Los demas temas van pegados a los bordes, Aqua flota — lo que
        // cambia es la posicion y el dibujo.
        if (tema == Tema.Aqua)
        {
            // El dock de Aqua: la cinta flota centrada, redondeada y con sombra.
            forma["TemaCintaAlineacion"] = HorizontalAlignment.Center;
            // The margin detaches the dock from the window edges. A zero thickness removes the
            // border line the other themes draw.
            forma["TemaCintaMargen"] = new Thickness(16, 12, 16, 6);
            forma["TemaCintaRadio"] = new CornerRadius(30);
            forma["TemaCintaGrosor"] = new Thickness(0);
            forma["TemaCintaBrillo"] = S("#00FFFFFF");
            forma["TemaSombraCinta"] = Sombra(24, 4, 0.12);
            // Al pasar por encima, un blanco mas marcado que en los demas temas.
            forma["TemaHover"] = S("#8CFFFFFF");
            forma["TemaHoverBorde"] = S("#00FFFFFF");
            forma["TemaHoverRadio"] = new CornerRadius(20);
            // Aqua hides the group captions. Only the floating dock of icons remains.
            forma["TemaGrupoVisible"] = Visibility.Collapsed;
            forma["TemaEstadoMargen"] = new Thickness(16, 2, 16, 10);
            forma["TemaEstadoRadio"] = new CornerRadius(16);
        }

        return forma;
    }

    /// <summary>La forma de partida de cada tema, antes de los valores comunes.</summary>
    private static Dictionary<string, object> FormaBase(Tema tema)
    {
        // Verso solo usa el dibujo del icono, por eso todo lo demás queda apagado.
        if (tema == Tema.Verso)
        {
            // Verso draws a border on all four sides (Thickness 1) with rounded corners. The
            // others draw only a bottom line (0,0,0,1) with square corners.
            return new Dictionary<string, object>
            {
                ["TemaGlifo"] = S("#344054"),
                ["TemaHover"] = S("#E1E7F0"),
                ["TemaBordeIcono"] = S("#00FFFFFF"),
                ["TemaBrillo"] = S("#00FFFFFF"),
                ["TemaSombraIcono"] = Sombra(0, 0, 0),
                ["TemaSombraGlifo"] = Sombra(0, 0, 0),
                ["TemaTamGlifo"] = 27.0,
                ["TemaCintaMargen"] = new Thickness(10, 8, 10, 2),
                ["TemaCintaGrosor"] = new Thickness(1),
                ["TemaCintaRadio"] = new CornerRadius(12),
                ["TemaRadioPanel"] = new CornerRadius(12)
            };
        }

        var forma = new Dictionary<string, object>();
        forma["TemaGlifo"] = S("#FFFFFF");
        // Hover tint per theme: faint white on Dev, stronger on Aqua, and a translucent dark tint
        // on Mac.
        forma["TemaHover"] = S(tema == Tema.Dev ? "#1FFFFFFF" : tema == Tema.Aqua ? "#4DFFFFFF" : "#120F2A5C");
        forma["TemaBordeIcono"] = S("#00FFFFFF");
        forma["TemaBrillo"] = S("#00FFFFFF");
        forma["TemaSombraIcono"] = Sombra(0, 0, 0);
        forma["TemaSombraGlifo"] = tema == Tema.Dev ? Sombra(8, 0, 0.55) : Sombra(0, 0, 0);
        forma["TemaTamGlifo"] = 27.0;
        forma["TemaCintaMargen"] = new Thickness(0);
        forma["TemaCintaGrosor"] = new Thickness(0, 0, 0, 1);
        forma["TemaRadioPanel"] = new CornerRadius(tema == Tema.Aqua ? 14 : 6);
        forma["TemaCintaRadio"] = new CornerRadius(0);

        return forma;
    }

    /// <summary>
    /// Direction 270 casts the shadow straight down. A zero blur, depth and opacity yields no
    /// visible shadow while keeping the key filled.
    /// </summary>
    private static DropShadowEffect Sombra(double desenfoque, double distancia, double opacidad)
    {
        var sombra = new DropShadowEffect
        {
            BlurRadius = desenfoque,
            ShadowDepth = distancia,
            Direction = 270,
            Opacity = opacidad
        };
        // Frozen so one instance can be shared by every element that uses the resource.
        sombra.Freeze();
        return sombra;
    }

    /// <summary>Mac: grupos de colores vivos y texto oscuro.</summary>
    private static Dictionary<string, Brush> Mac() => new()
    {
        ["TemaFondo"] = S("#F4F6FA"),
        ["TemaPanel"] = S("#FFFFFF"),
        ["TemaBorde"] = S("#D5DAE3"),
        ["TemaTexto"] = S("#1B2230"),
        ["TemaTextoSuave"] = S("#5B6475"),
        ["TemaCinta"] = G("#FFFFFF", "#F1F4FA"),
        ["TemaTextoBoton"] = S("#2B3445"),

        // El rotulo de los grupos y el del pie de estado.
        ["TemaGrupo"] = S("#8A93A6"),
        ["TemaEstado"] = S("#1F3A68"),
        // El lienzo de la vista previa, en gris neutro.
        ["TemaVistaPrevia"] = S("#E9ECF2"),
        ["TemaEncabezado"] = S("#FFFFFF"),
        ["TemaCampo"] = S("#FFFFFF"),
        ["TemaTextoCampo"] = S("#111111"),

        ["GAzul"] = G("#5AB0FF", "#1F6FE0"),
        ["GCielo"] = G("#7FD3FF", "#2A9BE0"),
        ["GCian"] = G("#6FE3E6", "#1AA8B8"),
        ["GTeal"] = G("#5EE0B5", "#14A37A"),
        ["GVerde"] = G("#7EDB72", "#2E9E3E"),
        ["GAmbar"] = G("#FFD45C", "#F0A000"),
        ["GNaranja"] = G("#FFB45E", "#F26B1D"),
        ["GCoral"] = G("#FF8C7A", "#E0413A"),
        ["GRosa"] = G("#FF8DB8", "#D9356F"),
        ["GMorado"] = G("#C79BFF", "#7B46E0"),
        ["GIndigo"] = G("#8E9BFF", "#3F4BD8"),
        ["GMarron"] = G("#E0B080", "#A86A32"),
        ["GDorado"] = G("#FFE08A", "#C9961A"),
        ["GGrafito"] = G("#9AA6B8", "#4A5568"),
        ["GNavy"] = G("#4E6FA8", "#1F3A68"),
    };

    private static Dictionary<string, Brush> Dev() => new()
    {
        ["TemaFondo"] = G("#081430", "#050B1C"),
        ["TemaPanel"] = S("#0E1B3D"),
        ["TemaBorde"] = S("#1F3A75"),
        ["TemaTexto"] = S("#EAF2FF"),
        ["TemaTextoSuave"] = S("#8EA6D6"),
        ["TemaCinta"] = G("#0F2457", "#081534"),
        ["TemaTextoBoton"] = S("#DCE8FF"),
        ["TemaGrupo"] = H("#22D3EE", "#C6F432"),
        ["TemaEstado"] = H("#0B1A3D", "#0E3A5C"),
        ["TemaVistaPrevia"] = S("#0A1530"),
        ["TemaEncabezado"] = S("#0E1B3D"),
        ["TemaCampo"] = S("#FFFFFF"),
        ["TemaTextoCampo"] = S("#111827"),

        ["GAzul"] = G("#3B82F6", "#1D4ED8"),
        ["GCielo"] = G("#38BDF8", "#0369A1"),
        ["GCian"] = G("#22D3EE", "#0891B2"),
        ["GTeal"] = G("#2DD4BF", "#0F766E"),
        ["GVerde"] = G("#BEF264", "#4D7C0F"),
        ["GAmbar"] = G("#D9F99D", "#65A30D"),
        ["GNaranja"] = G("#22D3EE", "#84CC16"),
        ["GCoral"] = G("#60A5FA", "#0891B2"),
        ["GRosa"] = G("#818CF8", "#4338CA"),
        ["GMorado"] = G("#6366F1", "#312E81"),
        ["GIndigo"] = G("#22D3EE", "#2563EB"),
        ["GMarron"] = G("#0EA5E9", "#1E3A8A"),
        ["GDorado"] = G("#C6F432", "#22D3EE"),
        ["GGrafito"] = G("#2A4A8C", "#14244F"),
        ["GNavy"] = G("#1E3A8A", "#0B1A3D"),
    };

    /// <summary>
    /// Aqua: cristal claro sobre un cielo celeste, menta y lavanda.
    /// </summary>
    private static Dictionary<string, Brush> Aqua() => new()
    {
        // Cielo claro en diagonal: celeste, menta, lavanda y de nuevo celeste.
        ["TemaFondo"] = D((c: "#BFEAFF", 0.0), (c: "#D6F7EE", 0.35), (c: "#E6E3FF", 0.70), (c: "#C4EEFF", 1.0)),
        // Cristal: blanco translucido con un borde claro — las cintas y los
        // paneles terminan pareciendo vidrio sobre el cielo.
        ["TemaPanel"] = S("#B3FFFFFF"),
        ["TemaBorde"] = S("#E6FFFFFF"),
        ["TemaTexto"] = S("#0B2E4A"),
        ["TemaTextoSuave"] = S("#3D6A8A"),
        ["TemaCinta"] = S("#B8FFFFFF"),
        ["TemaTextoBoton"] = S("#0B3B5C"),

        // El rotulo de los grupos y el pie de estado, de celeste a verde azulado.
        ["TemaGrupo"] = H("#0EA5E9", "#14B8A6"),
        ["TemaEstado"] = H("#D90EA5E9", "#D914B8A6"),
        ["TemaVistaPrevia"] = S("#80FFFFFF"),
        ["TemaEncabezado"] = S("#CCFFFFFF"),
        ["TemaCampo"] = S("#D9FFFFFF"),
        ["TemaTextoCampo"] = S("#0B2E4A"),

        ["GAzul"] = G("#7CC4FF", "#2B7DE9"),
        ["GCielo"] = G("#8FE3FF", "#22A6E6"),
        ["GCian"] = G("#7EF0EE", "#12AFC0"),
        ["GTeal"] = G("#86F2D4", "#14A88A"),
        ["GVerde"] = G("#9BEBA0", "#34A853"),
        ["GAmbar"] = G("#FFE08A", "#F2A93B"),
        ["GNaranja"] = G("#FFC28A", "#F07A3A"),
        ["GCoral"] = G("#FFA6A0", "#EB5757"),
        ["GRosa"] = G("#FFB3D1", "#E0559A"),
        ["GMorado"] = G("#D4B8FF", "#8A5CF0"),
        ["GIndigo"] = G("#AAB6FF", "#5468E8"),
        ["GMarron"] = G("#F0C9A0", "#B07A45"),
        ["GDorado"] = G("#FFEAA0", "#D4A72C"),
        ["GGrafito"] = G("#B7C6D9", "#5E718A"),
        ["GNavy"] = G("#7FB8E8", "#2F6FA8"),
    };

    /// <summary>
    /// Verso: tonos claros, y todos los grupos con el mismo gris pizarra
    /// del glifo.
    /// </summary>
    private static Dictionary<string, Brush> Verso()
    {
        // A single frozen brush shared by every group key, so all groups look identical.
        Brush glifo = S("#344054");
        var paleta = new Dictionary<string, Brush>
        {
            ["TemaFondo"] = S("#EEF1F6"),
            ["TemaPanel"] = S("#FFFFFF"),
            ["TemaBorde"] = S("#DFE4EC"),
            ["TemaTexto"] = S("#1F2937"),
            ["TemaTextoSuave"] = S("#5F6B7A"),
            ["TemaCinta"] = S("#F5F7FA"),
            ["TemaTextoBoton"] = S("#2B3443"),
            ["TemaGrupo"] = S("#4A5565"),
            ["TemaEstado"] = S("#1E6FE0"),
            ["TemaVistaPrevia"] = S("#E9ECF1"),
            ["TemaEncabezado"] = S("#FFFFFF"),
            ["TemaCampo"] = S("#FFFFFF"),
            ["TemaTextoCampo"] = S("#1F2937")
        };
        // This list must match the G keys of the other palettes. A missing key would keep the
        // previous theme's brush after a switch.
        foreach (var clave in new[] { "GAzul", "GCielo", "GCian", "GTeal", "GVerde", "GAmbar",
                                      "GNaranja", "GCoral", "GRosa", "GMorado", "GIndigo",
                                      "GMarron", "GDorado", "GGrafito", "GNavy" })
        {
            paleta[clave] = glifo;
        }
        return paleta;
    }

    /// <summary>
    /// Diagonal gradient from top-left to bottom-right. Stop positions run from 0 to 1.
    /// </summary>
    private static Brush D(params (string c, double pos)[] paradas)
    {
        var brocha = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        foreach (var (c, pos) in paradas)
            brocha.GradientStops.Add(new GradientStop(Col(c), pos));
        return Congelar(brocha);
    }

    private static Brush S(string c) => Congelar(new SolidColorBrush(Col(c)));
    /// <summary>
    /// G runs top to bottom, H runs left to right.
    /// </summary>
    private static Brush G(string a, string b) => Congelar(
        new LinearGradientBrush(Col(a), Col(b), new Point(0, 0), new Point(0, 1)));
    private static Brush H(string a, string b) => Congelar(
        new LinearGradientBrush(Col(a), Col(b), new Point(0, 0), new Point(1, 0)));
    /// <summary>
    /// ConvertFromString throws on a malformed string. Palettes are rebuilt on every Aplicar, so a
    /// typo fails the theme switch.
    /// </summary>
    private static Color Col(string c) => (Color)ColorConverter.ConvertFromString(c);

    /// <summary>
    /// Every brush goes through here, so all palette entries are frozen and can be shared.
    /// </summary>
    private static Brush Congelar(Brush b)
    {
        b.Freeze();
        return b;
    }
}

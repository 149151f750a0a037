using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Protocolo.Core.Licencias;

/// <summary>
/// Licencia del sistema: una cantidad de días desde una fecha de emisión.
///
/// Tiene dos formas de presentarse:
///   · la caja «licencia.json»; y
///   · la TEXTUAL, una sola línea  NP-{dias}-{serie}.
/// Las dos traen el mismo dato: una serie del formato
/// <c>{rellenoDeLetras x10}{dd-MM-yyyy}-1985</c> y, opcionalmente, con el
/// <b>nombre del cliente codificado</b> al final (ver <see cref="CodificarCliente"/>).
///
/// <para>Desde la fecha de emisión hay 30, 90, 180, 365 o 1825 días de uso y
/// después se acaba; con 0 días la licencia es ilimitada.</para>
/// </summary>
public sealed record Licencia(
    int Dias,
    string Serie,
    DateTime FechaEmision,
    string Plan,
    string? Notario,
    bool EsPrueba = false)
{
    /// <summary>
    /// Fecha de la última serie que puede venir sin el nombre del cliente. Toda
    /// serie emitida después debe traer el nombre codificado.
    /// </summary>
    public static readonly DateTime UltimaSerieSinNombre = new(2026, 10, 1);

    /// <summary>Planes admitidos: días y nombre; 0 días es ilimitada.</summary>
    public static readonly IReadOnlyList<(int Dias, string Nombre)> Planes =
    [
        (30, "30 días"),
        (90, "3 meses"),
        (180, "6 meses"),
        (365, "1 año"),
        (1825, "5 años"),
        (0, "Ilimitada"),
    ];

    /// <summary>Sufijo fijo de la serie.</summary>
    public const string SufijoSerie = "1985";

    /// <summary>Cantidad de días que identifica a una licencia ilimitada.</summary>
    public const int Ilimitada = 0;

    /// <summary>Días que dura la licencia de prueba que el sistema instala sola a la primera apertura.</summary>
    public const int DiasPrueba = 30;

    /// <summary>Largo máximo del nombre del cliente codificado en la serie.</summary>
    public const int MaxLargoNombre = 80;

    /// <summary>Marca que antecede a la licencia textual.</summary>
    public const string PrefijoTextual = "NP";

    /// <summary>La serie: 10 letras de relleno, la fecha, el sufijo y, opcionalmente, el código del cliente.</summary>
    private static readonly Regex FormatoSerie = new(
        @"^(?<letras>[A-Za-z]{10})(?<fecha>\d{2}-\d{2}-\d{4})-1985(?:-(?<cliente>[A-Za-z]{4,}))?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// IgnoreCase accepts «np-»; the serie group is loose here and ValidarSerie checks its real
    /// shape.
    /// </summary>
    private static readonly Regex FormatoTextual = new(
        @"^NP-(?<dias>\d{1,5})-(?<serie>[A-Za-z0-9-]+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // Vocabulario de la codificación del nombre — NO CAMBIA NUNCA: los ya entregados
    // se siguen leyendo con él. 16 mayúsculas y 16 minúsculas.
    private const string AltoNibble = "KXQMZRTWBJHNVYPL"; // 16 mayúsculas (byte >> 4)
    /// <summary>
    /// Both alphabets hold 16 distinct letters, so IndexOf inverts the nibble mapping.
    /// </summary>
    private const string BajoNibble = "kxqmzrtwbjhnvypl"; // 16 minúsculas (byte & 0xF)
    private const string Mayusculas = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary><c>true</c> si la licencia no vence.</summary>
    public bool EsIlimitada => Dias == 0;

    /// <summary>Día en que vence; <c>null</c> si es ilimitada.</summary>
    public DateTime? Vence => EsIlimitada
        ? null
        : FechaEmision.Date.AddDays(Dias);

    /// <summary>Días que ya corrieron hasta <c>hoy</c>, entre 0 y la duración de la licencia.</summary>
    public int DiasUsados(DateTime hoy)
    {
        // Unlimited licences always report 0 used days.
        if (EsIlimitada)
            return 0;
        // Whole-date difference; before emission it is negative and clamps to 0. A 30-day licence
        // on day 41 after emission gives 40, clamped to 30.
        var usados = (int)(hoy.Date - FechaEmision.Date).TotalDays;
        return Math.Clamp(usados, 0, Dias);
    }

    /// <summary>Días que faltan; <c>null</c> si es ilimitada. Nunca negativo.</summary>
    public int? DiasRestantes(DateTime hoy)
        => EsIlimitada ? null : Math.Max(0, (int)(Vence!.Value - hoy.Date).TotalDays);

    /// <summary>
    /// <c>true</c> si todavía corre. <c>hoy</c> es un parámetro para que las reglas
    /// se comprueben sin tocar el reloj de la computadora.
    /// </summary>
    public bool Vigente(DateTime hoy) => !Vence.HasValue || hoy.Date <= Vence.Value;

    /// <summary>Texto del plan: el que trae el archivo, o uno calculado por los días.</summary>
    public string NombrePlan
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Plan))
                return Plan!;
            // FirstOrDefault on a tuple list yields (0, null) when nothing matches, hence the null
            // check on nombre.
            var (_, nombre) = Planes.FirstOrDefault(p => p.Dias == Dias);
            return nombre ?? $"{Dias} días";
        }
    }

    /// <summary>Sinónimo de Notario para código que usa el nombre genérico Cliente.</summary>
    public string? Cliente => Notario;

    /// <summary>La licencia que instala sola el sistema a la primera apertura.</summary>
    public static Licencia Prueba(DateTime inicio)
        => new(DiasPrueba, $"PRUEBA-{inicio:dd-MM-yyyy}", inicio.Date,
               "Prueba gratis 30 días", null, EsPrueba: true);

    /// <summary>Lee el JSON y devuelve la licencia. Lo malo lanza <see cref="LicenciaInvalidaException"/> con texto de acción.</summary>
    public static Licencia Leer(string json, DateTime hoy)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException)
        {
            throw new LicenciaInvalidaException("El archivo no es un JSON válido.");
        }

        // raiz and the elements in props belong to doc, so texto() must run before it is disposed.
        using (doc)
        {
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                throw new LicenciaInvalidaException("El archivo de licencia no tiene el formato esperado.");

            var props = raiz.EnumerateObject().ToList();
            // EnumerateObject keeps document order, so «dias» must be the first property and
            // «serie» the second; AJson and GenerarJson write them in that order.
            if (props.Count == 0 || !props[0].NameEquals("dias"))
                throw new LicenciaInvalidaException("La primera variable de la licencia debe ser \"dias\".");
            // TryGetInt32 rejects fractions and values outside int, so 30.5 fails here.
            if (props[0].Value.ValueKind != JsonValueKind.Number
                || !props[0].Value.TryGetInt32(out var dias)
                || dias < 0)
                throw new LicenciaInvalidaException("La cantidad de días no es válida.");
            if (Planes.All(p => p.Dias != dias))
                throw new LicenciaInvalidaException(
                    $"{dias} días no corresponde a ningún plan (30, 90, 180, 365, 1825 o 0 = ilimitada).");

            if (props.Count < 2 || !props[1].NameEquals("serie")
                || props[1].Value.ValueKind != JsonValueKind.String)
                throw new LicenciaInvalidaException("La segunda variable de la licencia debe ser \"serie\".");
            var serieTexto = props[1].Value.GetString()!.Trim();

            var (emitida, clienteCodificado) = ValidarSerie(serieTexto, dias, hoy);

            // Campo de texto opcional («notario» o «plan»); null si falta o no es texto.
            string? texto(string nombre)
                => raiz.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            // A name decoded from the series wins over the «notario» field, so editing that field
            // has no effect when the code is present.
            var notario = clienteCodificado ?? texto("notario");
            return new Licencia(dias, serieTexto, emitida, texto("plan"),
                                string.IsNullOrWhiteSpace(notario) ? null : notario!.Trim());
        }
    }

    /// <summary>
    /// La serie trae la fecha de emisión escrita como parte del número y,
    /// desde <see cref="UltimaSerieSinNombre"/>, el nombre del cliente codificado
    /// al final. Si el código de control no corresponde a la serie, la licencia
    /// fue modificada y se rechaza.
    /// </summary>
    public static (DateTime Emitida, string? Cliente) ValidarSerie(string serie, int dias, DateTime hoy)
    {
        // A null serie becomes empty and fails the match.
        var match = FormatoSerie.Match(serie ?? "");
        if (!match.Success)
            throw new LicenciaInvalidaException("El número de serie no es válido.");

        // The regex only checks digit shape; TryParseExact also rejects impossible days or months.
        if (!DateTime.TryParseExact(match.Groups["fecha"].Value, "dd-MM-yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var emitida))
            throw new LicenciaInvalidaException("La fecha del número de serie no es válida.");

        // A series dated up to one day after hoy is still accepted; two or more days ahead is
        // rejected.
        if (emitida.Date > hoy.Date.AddDays(1))
            throw new LicenciaInvalidaException("El número de serie tiene una fecha posterior a hoy. Revise la fecha de la computadora.");

        string? cliente = null;
        if (match.Groups["cliente"].Success)
        {
            cliente = DecodificarCliente(match.Groups["letras"].Value,
                                         match.Groups["fecha"].Value,
                                         dias,
                                         match.Groups["cliente"].Value);
        }
        else if (emitida.Date > UltimaSerieSinNombre)
        {
            throw new LicenciaInvalidaException(
                "El número de serie no trae el código del cliente. Solicite una licencia nueva.");
        }

        return (emitida.Date, cliente);
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Licencia textual  NP-{dias}-{serie}
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// La licencia en su forma textual, para enviarla por mensaje o correo y
    /// pegarla en el sistema.
    /// </summary>
    public string Textual => $"{PrefijoTextual}-{Dias}-{Serie}";

    /// <summary>
    /// Lee la licencia en su forma textual. Antes se quitan los blancos y las
    /// comillas que suelen colarse al copiarla de un mensaje.
    /// </summary>
    public static Licencia LeerTextual(string texto, DateTime hoy)
    {
        // Whitespace, both quote kinds and guillemets are removed anywhere, so a licence split
        // across lines by a mail client joins back.
        var limpio = Regex.Replace(texto ?? "", @"[\s""'«»]", "");
        var match = FormatoTextual.Match(limpio);
        if (!match.Success)
            throw new LicenciaInvalidaException(
                "La licencia textual no es válida. Debe empezar con NP- (cópiela completa, sin cortar).");

        // NumberStyles.None rejects signs and separators; the value must also be a listed plan.
        if (!int.TryParse(match.Groups["dias"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var dias)
            || Planes.All(p => p.Dias != dias))
            throw new LicenciaInvalidaException(
                "La cantidad de días de la licencia textual no corresponde a ningún plan.");

        var serie = match.Groups["serie"].Value;
        var (emitida, cliente) = ValidarSerie(serie, dias, hoy);
        return new Licencia(dias, serie, emitida, null, cliente);
    }

    /// <summary>
    /// Lee lo que se haya pegado: el <c>licencia.json</c> si empieza con «{»,
    /// si no, la licencia textual.
    /// </summary>
    public static Licencia LeerCualquiera(string texto, DateTime hoy)
        => (texto ?? "").TrimStart().StartsWith('{') ? Leer(texto!, hoy) : LeerTextual(texto ?? "", hoy);

    /// <summary>
    /// Arma el <c>licencia.json</c> con <c>dias</c> primero y <c>serie</c>
    /// segundo, como lo exige <see cref="Leer"/>.
    /// </summary>
    public string AJson() => JsonSerializer.Serialize(
        new Dictionary<string, object?>
        {
            ["dias"] = Dias,
            ["serie"] = Serie,
            ["plan"] = NombrePlan,
            ["notario"] = Cliente ?? "",
            ["emitida"] = FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        },
        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // ══════════════════════════════════════════════════════════════════════════
    //  Nombre codificado dentro de la serie
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Deja el nombre listo para meterse en la serie: espacios sencillos, sin blancos
    /// al inicio o al final y en forma normal C.
    /// </summary>
    public static string NormalizarNombre(string? nombre)
        => Regex.Replace((nombre ?? "").Normalize(NormalizationForm.FormC), @"\s+", " ").Trim();

    /// <summary>
    /// Codifica el nombre para el final de la serie:
    /// <list type="bullet">
    ///   <item>cada byte UTF-8 del nombre, combinado con el relleno, se escribe como una
    ///   mayúscula (nibble alto) y una minúscula (nibble bajo);</item>
    ///   <item>al final van dos mayúsculas de control (FNV-1a sobre relleno + fecha + días + «|» + nombre).</item>
    /// </list>
    /// </summary>
    public static string CodificarCliente(string relleno10, string fechaDdMmYyyy, int dias, string nombre)
    {
        // Normalizing before the checks and the encoding makes the decoded name equal the stored
        // one; the limit counts UTF-16 chars, so 80 chars can encode to more than 80 bytes.
        nombre = NormalizarNombre(nombre);
        if (nombre.Length == 0)
            throw new ArgumentException("El nombre del cliente es obligatorio.", nameof(nombre));
        if (nombre.Length > MaxLargoNombre)
            throw new ArgumentException($"El nombre no puede pasar de {MaxLargoNombre} caracteres.", nameof(nombre));

        var bytes = Encoding.UTF8.GetBytes(nombre);
        var letras = new StringBuilder(bytes.Length * 2 + 2);
        for (var i = 0; i < bytes.Length; i++)
        {
            // XOR with the pad letter at the same position (pad repeats every 10 bytes) keeps the
            // value in 0..255, so each nibble indexes one of 16 letters; applying the same letter
            // again in DecodificarCliente restores the byte.
            var codificado = bytes[i] ^ relleno10[i % 10];
            letras.Append(AltoNibble[(codificado >> 4) & 0x0F]).Append(BajoNibble[codificado & 0x0F]);
        }
        // The control covers the raw name bytes, not the XORed ones, because the decoder
        // recomputes it from the bytes it just restored.
        letras.Append(Control(relleno10, fechaDdMmYyyy, dias, bytes));
        return letras.ToString();
    }

    private static string DecodificarCliente(string relleno10, string fechaDdMmYyyy, int dias, string codigo)
    {
        // At least one byte pair plus two control letters; an odd length cannot split into pairs.
        if (codigo.Length < 4 || codigo.Length % 2 != 0)
            throw new LicenciaInvalidaException(
                "El código del cliente en la serie no es válido (la licencia fue modificada).");

        // Las dos últimas letras son el control; lo que queda son los bytes del nombre.
        var cadena = codigo[..^2];
        var nombre = new byte[cadena.Length / 2];
        for (var i = 0; i < nombre.Length; i++)
        {
            var alto = AltoNibble.IndexOf(cadena[2 * i]);
            var bajo = BajoNibble.IndexOf(cadena[2 * i + 1]);
            if (alto < 0 || bajo < 0)
                throw new LicenciaInvalidaException(
                    "El código del cliente en la serie no es válido (la licencia fue modificada).");
            nombre[i] = (byte)(((alto << 4) | bajo) ^ relleno10[i % 10]);
        }
        // Compared after decoding, so any change to the pad, date, days or code letters must also
        // match the control.
        if (codigo[^2..] != Control(relleno10, fechaDdMmYyyy, dias, nombre))
            throw new LicenciaInvalidaException(
                "El código del cliente en la serie no es válido (la licencia fue modificada).");

        try
        {
            // The strict decoder throws on bytes that are not valid UTF-8, so a code that passes
            // the control but decodes to garbage is still rejected.
            return NormalizarNombre(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(nombre));
        }
        catch (ArgumentException)
        {
            throw new LicenciaInvalidaException(
                "El código del cliente en la serie no es válido (la licencia fue modificada).");
        }
    }

    private static string Control(string relleno10, string fechaDdMmYyyy, int dias, byte[] nombre)
    {
        // 32-bit FNV-1a offset basis and prime; unchecked lets the multiply wrap modulo 2^32.
        const uint offset = 2166136261, primo = 16777619;
        uint hash = offset;
        // Days are written in plain decimal and «|» separates them from the name bytes; changing
        // this layout changes the control of every series already issued.
        foreach (var b in Encoding.UTF8.GetBytes($"{relleno10}{fechaDdMmYyyy}{dias}|").Concat(nombre))
            hash = unchecked((hash ^ b) * primo);
        // Two letters give 26 × 26 = 676 values; n = 27 gives "BB" (27 / 26 = 1, 27 % 26 = 1).
        var n = (int)(hash % (uint)(Mayusculas.Length * Mayusculas.Length));
        return $"{Mayusculas[n / Mayusculas.Length]}{Mayusculas[n % Mayusculas.Length]}";
    }

    /// <summary>
    /// Genera una serie con relleno al azar y, si se indica cliente, con su
    /// nombre codificado al final.
    /// </summary>
    public static string GenerarSerie(DateTime fechaEmision, int dias = 365, string? cliente = null, Random? azar = null)
    {
        azar ??= Random.Shared;
        // Passing a seeded Random reproduces the same pad; the pad letters also act as the XOR
        // keys for the name.
        var relleno10 = new string(Enumerable.Range(0, 10).Select(_ => Letras[azar.Next(Letras.Length)]).ToArray());
        var fecha = fechaEmision.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        var serie = $"{relleno10}{fecha}-{SufijoSerie}";

        // A blank client gives a series without code, which ValidarSerie rejects when the date is
        // after UltimaSerieSinNombre.
        return string.IsNullOrWhiteSpace(cliente)
            ? serie
            : $"{serie}-{CodificarCliente(relleno10, fecha, dias, cliente)}";
    }

    /// <summary>Arma el <c>licencia.json</c> de una licencia nueva.</summary>
    public static string GenerarJson(int dias, DateTime fechaEmision, string cliente, Random? azar = null)
    {
        // Same default tuple: an unknown day count gives a null Nombre and falls back to "{dias}
        // días".
        var planTexto = Planes.FirstOrDefault(p => p.Dias == dias).Nombre ?? $"{dias} días";
        return JsonSerializer.Serialize(
            new Dictionary<string, object?>
            {
                ["dias"] = dias,
                ["serie"] = GenerarSerie(fechaEmision, dias, cliente, azar),
                ["plan"] = planTexto,
                ["notario"] = NormalizarNombre(cliente),
                ["emitida"] = fechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            },
            new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}

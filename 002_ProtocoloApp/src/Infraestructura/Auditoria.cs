/*
 * Declares immutable records holding section, key and value string entries, before-and-after
 * string pairs, and screen size, scale and font data.
 */
using System;
using System.Collections.Generic;

namespace Protocolo.App.Infraestructura;

public sealed record ItemAuditoria(string Seccion, string Clave, string Valor, bool? Ok = null);

public sealed record CambioAuditoria(string Seccion, string Clave, string Antes, string Ahora);

/// <summary>
/// The last two parameters default to null, so callers may omit them.
/// </summary>
public sealed record DatosPantalla(
    int AnchoPx,
    int AltoPx,
    double Escala,
    IReadOnlySet<string> Fuentes,
    Protocolo.Data.ServicioDatos.EstadoBase? BaseDatos = null,
    DateTime? HoyLicencia = null);

/*
 * Declares two immutable positional records with value-based equality that hold the fields of log
 * entries.
 */
using System;

namespace Protocolo.App.Infraestructura;

public sealed record RegistroError(DateTime Fecha, string Donde, string Mensaje, string Detalle);

/// <summary>
/// Only Error is a nullable string here, so an entry can be built without one.
/// </summary>
public sealed record RegistroImpresion(
    DateTime Fecha, string Trabajo, string Tipo, string Perfil,
    string Impresora, int Caras, bool Exito, string? Error);

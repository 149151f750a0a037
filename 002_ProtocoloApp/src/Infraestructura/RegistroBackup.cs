/*
 * Immutable record holding one entry's date, kind, file name, byte count, success flag and detail
 * text.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Protocolo.App.Infraestructura
{
    /// <summary>
    /// Positional record, so equality compares all six values and the properties are init-only.
    /// </summary>
    public sealed record RegistroBackup(
        DateTime Fecha,
        string Tipo,
        string Archivo,
        long Bytes,
        bool Exito,
        string Detalle);
}

namespace Protocolo.Core.Licencias;

/// <summary>Una licencia inválida (firma o estructura) se rechaza con esta excepción.</summary>
public sealed class LicenciaInvalidaException : Exception
{
    /// <summary>
    /// Only the message is kept; no inner exception is passed on.
    /// </summary>
    public LicenciaInvalidaException(string mensaje) : base(mensaje) { }
}

/*
 * Declares plain domain enumerations; each one's default value is its first member, such as
 * Borrador, Abierto or Ninguno.
 */
namespace Protocolo.Core.Dominio;

public enum TipoHoja { Protocolo, Testimonio }
public enum Cara { Frente, Vuelto }
public enum EstadoEscritura { Borrador, Procesada, Impresa, Firmada, NoPaso }
public enum EstadoLibro { Abierto, Cerrado }

public enum EstiloRelleno { Ninguno, Guiones, Linea }

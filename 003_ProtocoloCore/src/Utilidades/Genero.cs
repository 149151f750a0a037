/*
 * Declares a two-value gender enumeration whose default value is Masculino.
 */
namespace Protocolo.Core.Utilidades;

public enum Genero { Masculino, Femenino }

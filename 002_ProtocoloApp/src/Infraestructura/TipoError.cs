/*
 * Two error kinds, Ortografia and Tilde, declared as a plain enum.
 */
namespace Protocolo.App.Infraestructura;

public enum TipoError { Ortografia, Tilde }

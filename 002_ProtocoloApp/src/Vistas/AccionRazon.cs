/*
 * Three actions, declared as a plain enum, where Ninguna is the default value.
 */
namespace Protocolo.App.Vistas;

public enum AccionRazon { Ninguna, Insertar, NuevaEscritura }

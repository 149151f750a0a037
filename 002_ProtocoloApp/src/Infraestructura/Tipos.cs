using System.Windows.Media;

namespace Protocolo.App.Infraestructura;

/// <summary>Página de la vista previa: su título, su dibujo y su tamaño en DIP.</summary>
public sealed record PaginaVista(string Titulo, ImageSource Imagen, double Ancho, double Alto);

/// <summary>Error hallado en el texto: posición, palabra, tipo y sugerencias.</summary>
public sealed record ErrorTexto(int Inicio, int Largo, string Palabra, TipoError Tipo, IReadOnlyList<string> Sugerencias);

/// <summary>Versión instalada en este equipo y desde cuándo.</summary>
public sealed record VersionInstalada(string Version, DateTime Desde);

/// <summary>Dato de la escritura distinto de lo esperado; Corregir lo arregla cuando se puede.</summary>
public sealed record Diferencia(string Seccion, string Campo, string Actual, string Esperado, Action? Corregir);

/// <summary>Datos del driver de una impresora, tal como los guarda Windows.</summary>
public sealed record InfoDriver(string Nombre, string Marca, string Version, string Entorno, string Tipo,
    string Carpeta, string Driver, string Configuracion, string Datos, string Ayuda,
    List<string> ArchivosEnUso, string Inf);

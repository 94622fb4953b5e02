/*
 * The texts of the installer's features screen: what the app brings, and what is new in 1.2.35.
 * A line of Novedades that starts with # is shown as a heading.
 */
namespace Welvetia
{
    internal static class Datos
    {
        public static readonly string[] Caracteristicas =
        {
            "Se instala solo para tu usuario, sin permisos de administrador.",
            "Al actualizar se conservan tu sesión y tus ajustes.",
            "Las actualizaciones se descargan solas.",
        };

        public static readonly string[] Novedades =
        {
            "El paquete se comprueba con su huella SHA-256 antes de instalarse.",
            "Al desinstalar eliges si tus datos se quedan o se borran.",
        };
    }
}

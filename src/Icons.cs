using System.Collections.Generic;

namespace BelriNor
{
    // Catálogo de marca de las redes sociales: tipo → { color de marca (hex), PNG en base64 }.
    // Los logotipos son arte que no tenemos aquí: cada uno lleva un cuadrado opaco de marcador,
    // que el raíl tiñe con el color de la marca.
    public static class Icons
    {
        private const string Cuadro = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAFklEQVR42mP4TyFgGDVg1IBRA4aLAQBdePwurSGpXgAAAABJRU5ErkJggg==";

        /// <summary>
        /// Keys are lowercase type names matched exactly. Element [0] is the brand colour as
        /// #RRGGBB and [1] a base64 PNG. All entries share Cuadro.
        /// </summary>
        public static readonly Dictionary<string, string[]> Data = new Dictionary<string, string[]> {
            { "whatsapp",  new string[] { "#25D366", Cuadro } },
            { "discord",   new string[] { "#5865F2", Cuadro } },
            { "tiktok",    new string[] { "#000000", Cuadro } },
            { "facebook",  new string[] { "#1877F2", Cuadro } },
            { "youtube",   new string[] { "#FF0000", Cuadro } },
            { "instagram", new string[] { "#E4405F", Cuadro } },
            { "telegram",  new string[] { "#26A5E4", Cuadro } }
        };
    }
}

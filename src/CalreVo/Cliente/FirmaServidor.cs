using System;
using System.Security.Cryptography;
using System.Text;

namespace CalreVo.Cliente
{
    /// <summary>Verifica firmas RSA del servidor con la clave pública incrustada
    /// en el cliente. Un "servidor" falso no puede falsificar firmas, así que el
    /// cliente descarta sus respuestas.</summary>
    public static class FirmaServidor
    {
        // Devuelve true si la firma es válida. Si no hay clave pública embebida,
        // acepta (modo desarrollo) — el firmado siempre debe estar habilitado
        // en builds de producción.
        public static bool Verificar(string clavePublicaXml, string texto, string firmaB64)
        {
            if (string.IsNullOrEmpty(clavePublicaXml)) return true;     // sin clave embebida: se acepta
            if (string.IsNullOrEmpty(firmaB64)) return false;          // hay clave pero falta firma → rechazo
            try
            {
                // The provider type must support SHA-256, which VerifyData below uses.
                var csp = new CspParameters(24);
                // PersistKeyInCsp is off so the imported public key is not kept in a key container
                // after disposal.
                using (var rsa = new RSACryptoServiceProvider(csp) { PersistKeyInCsp = false })
                {
                    rsa.FromXmlString(clavePublicaXml);
                    // The text is hashed as UTF-8, so the server must sign the exact same
                    // characters in the same encoding.
                    var datos = Encoding.UTF8.GetBytes(texto);
                    var sig = Convert.FromBase64String(firmaB64);
                    return rsa.VerifyData(datos, "SHA256", sig);
                }
            }
            catch { return false; }
        }
    }
}

/*
 * Validates a licence without a network: a JSON envelope holds a base64 payload and signature, and
 * the signature is verified as SHA-256 RSA against the embedded public key. The decoded payload
 * must then bind this product to the processor MAC and to the SHA-256 of the entered key. Every
 * failed check, and any exception from parsing, decoding or verification, yields false.
 */
using System;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
    internal static class OfflineLicence
    {
        private const string Modulus="te4aZa/k3vh9cLvAmRfZvE3/hJycbGjA+A8sNVEyweywEyRAFOIQ/nfpMVLX6rD/oWvq9xZoMaWtZzIVchbX6IJZinLZCWhAYejjlMOKHH2bdK3dkESKATLghleQwsrCuv7PY/6dARYPSnFNuJslDir713dQQFAoTQQV7e//nFtz8M4tUrjEQmstmK/3W2uxv883GyBZBRBYukH6JASv8EzhNQawcgnuRIRlEVtn5mWBZlDBdHdTxO2E7bKQGe+K74zu5OJ20vcd7SmnMYzW2crL9kRC3QNvhc9A32SGGcuDaoYlIHcU8V9UMdbvDqeR2YA2v9/bGbjgSk/4RgkEHuDsiGGu48jbWCdoJHt6b9y4c6Y0VlqhC/Wjmy1tGfN/rAUJeOolCfJ3BzGPOeIZs1dW5w9FZFkk4MLTpm9NpHBZy4v8Bb6vowXKxS3WARELkPmlZwQVAiZ0rS2HJ1AuzBDSGl4TX7lyE9f2xM3dkGwb2AMMPdYURkFEvoFu3nSV";
        private const string Exponent="AQAB";

        public static bool IsValid(string envelopeJson,string processorMac,string licenceKey)
        {
            try
            {
                if(String.IsNullOrWhiteSpace(envelopeJson)||envelopeJson.Length>16384||String.IsNullOrWhiteSpace(licenceKey))
                    return false;
                // Separators are stripped and the hex is upper-cased, so "00:1a-2b.3c4d5e" becomes
                // "001A2B3C4D5E", the form compared with the payload's mac.
                var mac=(processorMac??String.Empty).Replace(":","").Replace("-","").Replace(".","").ToUpperInvariant();
                if(mac.Length!=12)
                    return false;
                foreach(var ch in mac)
                {
                    if(!((ch>='0'&&ch<='9')||(ch>='A'&&ch<='F')))
                        return false;
                }
                var envelope=Newtonsoft.Json.Linq.JObject.Parse(envelopeJson);
                byte[] payloadBytes=Convert.FromBase64String((string)envelope["payload"]);
                byte[] signatureBytes=Convert.FromBase64String((string)envelope["signature"]);
                // Size limits are checked before any RSA work; the signature must be exactly 384
                // bytes.
                if(payloadBytes.Length==0||payloadBytes.Length>8192||signatureBytes.Length!=384)
                    return false;
                using(var rsa=new Crestron.SimplSharp.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new Crestron.SimplSharp.Cryptography.RSAParameters{Modulus=Convert.FromBase64String(Modulus),Exponent=Convert.FromBase64String(Exponent)});
                    if(!rsa.VerifyData(payloadBytes,"SHA256",signatureBytes))
                        return false;
                }
                // The decoder throws on invalid UTF-8, which the catch turns into false.
                var payload=Newtonsoft.Json.Linq.JObject.Parse(new System.Text.UTF8Encoding(false,true).GetString(payloadBytes));
                // expires_at must exist and be an explicit JSON null; a missing field or any date
                // value is rejected.
                if((int?)payload["version"]!=1||(string)payload["key_id"]!="solvador-rsa-2026-01"||(string)payload["product"]!="bond"||(string)payload["mac"]!=mac||(string)payload["status"]!="active"||payload["expires_at"]==null||payload["expires_at"].Type!=Newtonsoft.Json.Linq.JTokenType.Null)
                    return false;
                using(var sha=System.Security.Cryptography.SHA256.Create())
                {
                    // The trimmed key is hashed and written as lowercase hex without dashes, then
                    // compared ordinally with license_key_sha256.
                    string digest=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenceKey.Trim()))).Replace("-","").ToLowerInvariant();
                    return String.Equals((string)payload["license_key_sha256"],digest,StringComparison.Ordinal);
                }
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}

using System;
using System.Security.Cryptography;
using UnityEngine;

namespace BelneFen.Importer {
    // BelneFen — package-signing verifier.
    //
    // The store's public key is compiled in, so a signature that verifies here
    // proves the archive was signed with the store key. Install refuses a
    // package that fails verification.
    //
    // Scheme: PKCS#1 v1.5 + SHA-256 over the raw archive bytes, base64 RSA-2048
    // public key.
    public static class BelnezaSigning {

        // Store signing public key material. Must match the private key the
        // server signs with. This is not a secret.
        public const string PublicModulusB64 =
            "sS+P+R0MrRggFQXqtA6KC92JoYw62kNFvuBa4/5Hceh1IriLkSfWqW91VaO5ZhQa/W8t4GKbdbtwcYHtK8FtjaokO" +
            "IJ+4B847bMoPJmg068NZqOt8Dt2pWijsv8FFaIH6d1hgJYO1fqtl3U5ME4nLf+cEQ0DFAH2uyFSyeOljEo051+z+Sx" +
            "/KE8b9SO4N327/tZ/tHtyhAVMqJf9aSuVA2VCRHyM0GQiYJrZ0xouFadSjQMqaG1p2TYwiuniUOT0Srsddq3AUy7rJ" +
            "F1gyKtW8ymacpWvbG5GTLPpGNToSkYLoniPXbczpj1if2M1RZsKywwXq/KObGmeY3AcfthOfw==";
        public const string PublicExponentB64 = "AQAB";

        // Verify that `data` was signed (PKCS#1 v1.5 / SHA-256) by the store key.
        public static bool VerifyArchive(byte[] data, string signatureB64) {
            // Missing input returns false rather than throwing, so callers see a single failure
            // result, as with the catch below.
            if (data == null || string.IsNullOrEmpty(signatureB64)) return false;
            try {
                using (var rsa = new RSACryptoServiceProvider()) {
                    // Only the modulus and exponent are set, which gives a public-only key that
                    // can verify but not sign.
                    rsa.ImportParameters(new RSAParameters {
                        Modulus = Convert.FromBase64String(PublicModulusB64),   // big-endian
                        Exponent = Convert.FromBase64String(PublicExponentB64)
                    });
                    using (var sha = SHA256.Create()) {
                        byte[] hash = sha.ComputeHash(data);
                        // SetHashAlgorithm must name the same algorithm as the hash computed
                        // above, or every signature fails to verify.
                        var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                        deformatter.SetHashAlgorithm("SHA256");
                        return deformatter.VerifySignature(hash, Convert.FromBase64String(signatureB64));
                    }
                }
            } catch {
                // Malformed base64 in the signature or in the key also ends up here.
                return false; // any decoding / verification exception = not trusted
            }
        }
    }
}

  /*
   * Holds a license server reply together with the signature header fields needed to check it, and
   * verifies that reply against a built-in Ed25519 public key. IsValid recomputes the SHA-256
   * digest of the raw body and requires it to equal the Digest header value. It then rebuilds the
   * signed text from request target, host, date and digest, and checks Signature over it. The copy
   * constructor lets typed subclasses wrap an instance that the client produced.
   */
  using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NSec.Cryptography;
using LowLevelDesign.Hexify;
using System.Linq;
using System.Text;


namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public class ApiResponse
    {

        public ApiResponse() { }

        /// <summary>
        /// Copies references only, so Response is the same JToken object as in the source and is
        /// not cloned.
        /// </summary>
        public ApiResponse(ApiResponse apiResponse)
        {
            Response = apiResponse.Response;
            ResponseRaw = apiResponse.ResponseRaw;
            Host = apiResponse.Host;
            RequestTarget = apiResponse.RequestTarget;
            KeyId = apiResponse.KeyId;
            Algorithm = apiResponse.Algorithm;
            Signature = apiResponse.Signature;
            Headers = apiResponse.Headers;
            Digest = apiResponse.Digest;
            Date = apiResponse.Date;
            DateRaw = apiResponse.DateRaw;
        }

        public JToken Response { get; set; }
        public string ResponseRaw { get; set; }

        public string Host { get; set; }
        public string RequestTarget { get; set; }

        public string KeyId { get; set; }
        public string Algorithm { get; set; }
        public string Signature { get; set; }
        public string Headers { get; set; }

        public string Digest { get; set; }

        public DateTime Date { get; set; }
        /// <summary>
        /// DateRaw keeps the header text exactly as received, because the signed text must use it
        /// byte for byte; Date is only its parsed form.
        /// </summary>
        public string DateRaw { get; set; }

        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                try
                {
                    var algorithm = SignatureAlgorithm.Ed25519;
                    // Hex-encoded raw Ed25519 public key that every signature is checked against.
                    var blob = Hex.FromHexString("2c5db9d9530436119a0177081788442a85e5f0f458b91869c2ec9e643847c205");
                    var publicKey = PublicKey.Import(algorithm, blob, KeyBlobFormat.RawPublicKey);

                    var rebuiltDigest = buildDigest();
                    // A body that does not match its digest fails here, before any signature work.
                    // The catch below wraps this exception, so callers get an exception rather
                    // than false.
                    if (rebuiltDigest != Digest)
                    {
                        throw new Exception("The rebuilt digest doesn't correspond to the digest from the response!");
                    }

                    // The lines are joined with single newlines in this fixed order. Any change in
                    // order, casing or spacing produces different bytes, and the signature no
                    // longer verifies.
                    var chunks = new string[]
                    {
                        $"(request-target): {RequestTarget.ToLower()}",
                        $"host: {Host}",
                        $"date: {DateRaw}",
                        $"digest: {rebuiltDigest}"
                    };

                    var data = string.Join("\n", chunks);
                    var dataBytes = Encoding.UTF8.GetBytes(data);

                    // The signature may arrive in URL-safe base64, so '-' and '_' are mapped back
                    // to '+' and '/' before decoding.
                    var signatureBytes = Convert.FromBase64String(convertBase64UrlString(Signature));

                    return algorithm.Verify(publicKey, dataBytes, signatureBytes);
                }
                catch (Exception e)
                {
                    // Every failure, including a digest mismatch or bad base64, surfaces as one
                    // exception with the cause as its inner exception. Only a well-formed but
                    // wrong signature returns false.
                    throw new Exception("An exception occured while validating ApiResponse!", e);
                }
            }
        }


        private string buildDigest()
        {
            var bytes = Encoding.UTF8.GetBytes(ResponseRaw);

            var hash = HashAlgorithm.Sha256.Hash(bytes);

            // Produces "sha-256=" followed by standard base64, the same form as the Digest header
            // value it is compared with.
            return $"sha-256={Convert.ToBase64String(hash)}";
        }

        private string convertBase64UrlString(string s)
        {
            return s.Replace("-", "+").Replace("_", "/");
        }
    }
}

/*
 * Builds a KSeF AuthTokenRequest XML holding the challenge and NIP, then signs it with the
 * certificate's RSA or ECDSA private key as an enveloped XML signature with XAdES qualifying
 * properties. BuildSignedAuthRequest serializes the request, Sign adds two SHA-256 references and
 * computes the signature, and CreateQualifyingProperties supplies the SignedProperties block the
 * second reference points at. The nested SignedXml subclass finds that block by Id, because it
 * exists only as a data object while the signature is computed. The static constructor registers
 * an ecdsa-sha256 signature description with CryptoConfig, so SignedXml can resolve the ECDSA
 * method URI.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace LanmeZa;

public static class KsefXadesSigner
{
    private const string AuthNamespace = "http://ksef.mf.gov.pl/auth/token/2.0";
    private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
    private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
    private const string EcdsaSha256Algorithm = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    static KsefXadesSigner()
    {
        // Registers only when the URI does not already resolve, so a description registered
        // earlier is left in place.
        if (CryptoConfig.CreateFromName(EcdsaSha256Algorithm) is null)
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription), EcdsaSha256Algorithm);
    }

    public static string BuildSignedAuthRequest(string challenge, string nip, X509Certificate2 certificate)
    {
        XNamespace ns = AuthNamespace;
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(ns + "AuthTokenRequest",
                new XElement(ns + "Challenge", challenge),
                new XElement(ns + "ContextIdentifier", new XElement(ns + "Nip", nip)),
                new XElement(ns + "SubjectIdentifierType", "certificateSubject")));
        // PreserveWhitespace keeps the text exactly as loaded, so the digested bytes match what is
        // returned. A null XmlResolver means no external resources are fetched while loading.
        var signed = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        // DisableFormatting writes the request on one line with no indentation, so no whitespace
        // nodes enter the signed content.
        signed.LoadXml(document.ToString(SaveOptions.DisableFormatting));
        Sign(signed, certificate);
        return signed.OuterXml;
    }

    private static void Sign(XmlDocument document, X509Certificate2 certificate)
    {
        if (document.DocumentElement is null) throw new InvalidOperationException("Brak głównego elementu żądania KSeF.");
        if (!certificate.HasPrivateKey) throw new InvalidOperationException("Plik Uwierzytelnianie.key nie zawiera klucza prywatnego.");

        // Both keys are requested, and RSA wins when the certificate yields one. Both are disposed
        // when Sign returns, which is after ComputeSignature has used them.
        using var rsa = certificate.GetRSAPrivateKey();
        using var ecdsa = certificate.GetECDsaPrivateKey();
        if (rsa is null && ecdsa is null) throw new InvalidOperationException("Nieobsługiwany typ klucza prywatnego w pliku .key.");

        var signedXml = new SignedXmlWithDataObjects(document);
        if (rsa is not null)
        {
            signedXml.SigningKey = rsa;
        }
        else
        {
            signedXml.SigningKey = ecdsa;
            // The ECDSA path names its signature method explicitly, using the URI registered in
            // the static constructor.
            signedXml.SignedInfo.SignatureMethod = EcdsaSha256Algorithm;
        }
        // This Id must match the Target="#Signature" written into the qualifying properties.
        signedXml.Signature.Id = "Signature";
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));

        // An empty URI digests the whole document. The enveloped transform drops the Signature
        // element before digesting, so appending the signature afterwards does not change this
        // digest.
        var documentReference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        documentReference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(documentReference);

        // The Type marks this reference as XAdES signed properties. Its "#SignedProperties" URI is
        // resolved through the GetIdElement override.
        var propertiesReference = new Reference("#SignedProperties") { Type = SignedPropertiesType, DigestMethod = SignedXml.XmlDsigSHA256Url };
        propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(propertiesReference);

        var xadesData = CreateQualifyingProperties("Signature", "SignedProperties", certificate);
        signedXml.AddXadesDataObject(new DataObject { Data = xadesData });
        signedXml.ComputeSignature();
        // GetXml returns an element from another document, so it is imported before being appended
        // under the request root.
        document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
    }

    private static XmlNodeList CreateQualifyingProperties(string signatureId, string signedPropertiesId, X509Certificate2 certificate)
    {
        // Base64 of the SHA-256 hash of the certificate's encoded bytes, used as the XAdES
        // CertDigest value.
        var certHash = Convert.ToBase64String(certificate.GetCertHash(HashAlgorithmName.SHA256));
        // The issuer name is escaped because it is spliced into XML by string interpolation, so
        // characters such as & or < would otherwise break parsing.
        var issuer = System.Security.SecurityElement.Escape(certificate.Issuer) ?? string.Empty;
        // The serial number is written as a decimal integer built from the certificate's serial
        // bytes.
        var serial = new BigInteger(certificate.GetSerialNumber()).ToString(CultureInfo.InvariantCulture);
        // The signing time is set one minute before now: at 12:00:30 UTC it writes 11:59:30. The
        // "O" round-trip format writes an ISO 8601 value with an offset.
        var signingTime = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O", CultureInfo.InvariantCulture);
        var xml = $"<xades:QualifyingProperties Target=\"#{signatureId}\" xmlns:xades=\"{XadesNamespace}\" xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\">\n" +
            $"  <xades:SignedProperties Id=\"{signedPropertiesId}\">\n" +
            "    <xades:SignedSignatureProperties>\n" +
            $"      <xades:SigningTime>{signingTime}</xades:SigningTime>\n" +
            "      <xades:SigningCertificate>\n" +
            "        <xades:Cert>\n" +
            $"          <xades:CertDigest><DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\" /><DigestValue>{certHash}</DigestValue></xades:CertDigest>\n" +
            $"          <xades:IssuerSerial><X509IssuerName>{issuer}</X509IssuerName><X509SerialNumber>{serial}</X509SerialNumber></xades:IssuerSerial>\n" +
            "        </xades:Cert>\n" +
            "      </xades:SigningCertificate>\n" +
            "    </xades:SignedSignatureProperties>\n" +
            "  </xades:SignedProperties>\n" +
            "</xades:QualifyingProperties>";
        // The markup begins and ends with an element tag, so ChildNodes holds only the
        // QualifyingProperties element, which becomes the DataObject's content.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        document.LoadXml(xml);
        return document.ChildNodes;
    }

    /// <summary>
    /// Records every data object it adds, so GetIdElement can search them as well as the document.
    /// </summary>
    private sealed class SignedXmlWithDataObjects(XmlDocument document) : SignedXml(document)
    {
        private readonly List<DataObject> _dataObjects = [];

        /// <summary>
        /// Base lookup only searches the document, and the XAdES object is not in the document
        /// while ComputeSignature runs (Sign appends the signature afterwards), so the
        /// "#SignedProperties" reference must be resolved from the held data objects.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument document, string idValue)
        {
            if (document is null) return null;
            var element = base.GetIdElement(document, idValue);
            if (element is not null) return element;

            foreach (var dataObject in _dataObjects)
            {
                var nodes = dataObject.Data;
                if (nodes is null) continue;
                foreach (var node in nodes.OfType<XmlNode>())
                {
                    if (node is not XmlElement root) continue;
                    if (root.GetAttribute("Id") == idValue) return root;
                    // Searches the data object's descendants for a matching Id attribute, which is
                    // how the SignedProperties element nested under QualifyingProperties is found.
                    if (root.SelectSingleNode(".//*[@Id='" + idValue + "']") is XmlElement nested) return nested;
                }
            }

            return null;
        }

        public void AddXadesDataObject(DataObject dataObject)
        {
            // The object is kept in the local list for Id lookup and also added to the signature,
            // where it is emitted as an Object element.
            _dataObjects.Add(dataObject);
            AddObject(dataObject);
        }
    }

    /// <summary>
    /// Tells SignedXml which key, digest, formatter and deformatter types to use for the
    /// ecdsa-sha256 URI. CreateDigest returns SHA-256 directly.
    /// </summary>
    public sealed class EcdsaSha256SignatureDescription : SignatureDescription
    {
        public EcdsaSha256SignatureDescription()
        {
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
            FormatterAlgorithm = typeof(EcdsaSha256SignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(EcdsaSha256SignatureDeformatter).AssemblyQualifiedName;
        }

        public override HashAlgorithm CreateDigest() => SHA256.Create();
    }

    public sealed class EcdsaSha256SignatureFormatter : AsymmetricSignatureFormatter
    {
        private ECDsa? _key;

        public override void SetKey(AsymmetricAlgorithm key)
        {
            // Any key that is not ECDSA is rejected at once, not at signing time.
            _key = key as ECDsa ?? throw new CryptographicException("Algorytm podpisu ECDSA wymaga klucza ECDSA.");
        }

        public override void SetHashAlgorithm(string strName)
        {
            // Only "SHA256" is accepted, compared case-insensitively; any other hash name throws.
            if (!string.Equals(strName, "SHA256", StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Podpis ECDSA KSeF wymaga funkcji skrótu SHA-256.");
        }

        public override byte[] CreateSignature(byte[] hash)
        {
            var key = _key ?? throw new CryptographicException("Brak klucza ECDSA.");
            // Produces the IEEE P1363 form r||s with fixed-width halves, the form XML signatures
            // use for ECDSA, not DER. With a P-256 key this gives 64 bytes.
            return key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }

    public sealed class EcdsaSha256SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private ECDsa? _key;

        public override void SetKey(AsymmetricAlgorithm key)
        {
            _key = key as ECDsa ?? throw new CryptographicException("Algorytm podpisu ECDSA wymaga klucza ECDSA.");
        }

        public override void SetHashAlgorithm(string strName)
        {
            if (!string.Equals(strName, "SHA256", StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Podpis ECDSA KSeF wymaga funkcji skrótu SHA-256.");
        }

        public override bool VerifySignature(byte[] hash, byte[] signature)
        {
            var key = _key ?? throw new CryptographicException("Brak klucza ECDSA.");
            // Verification expects the same fixed-width r||s form that the formatter produces.
            return key.VerifyHash(hash, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
    }
}

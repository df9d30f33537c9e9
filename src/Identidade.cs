using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obviro.Motor;

static class Identidade
{
	// protegido com o usuario do Windows: so o mesmo usuario nesta maquina le,
	// e nada aqui fica em claro no disco
	static readonly byte[] entropia = "obviro-identidade-v1"u8.ToArray();

	// Carrega o certificado salvo ou cria um novo, autoassinado, e o salva.
	public static X509Certificate2 CarregarOuCriar(string pasta)
	{
		string arquivo = Path.Combine(pasta, "identidade.bin");
		if (File.Exists(arquivo))
			return X509CertificateLoader.LoadPkcs12(ProtectedData.Unprotect(File.ReadAllBytes(arquivo), entropia, DataProtectionScope.CurrentUser), null);
		using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var pedido = new CertificateRequest("CN=Obviro", chave, HashAlgorithmName.SHA256);
		// The start date is set two days back so a peer with a slightly wrong clock still accepts
		// the new certificate.
		using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(30));
		var pacote = cert.Export(X509ContentType.Pfx);
		File.WriteAllBytes(arquivo, ProtectedData.Protect(pacote, entropia, DataProtectionScope.CurrentUser));
		// Loads from the exported PFX, so the returned certificate carries the private key after
		// the ephemeral key is disposed.
		return X509CertificateLoader.LoadPkcs12(pacote, null);
	}

	// SHA-256 do certificado, em hexadecimal.
	public static string Impressao(X509Certificate c) => Convert.ToHexString(SHA256.HashData(c.GetRawCertData()));
}

/*
 * Supplies trusted signing certificates from XML embedded in the assembly's resources, plus one
 * optional custom certificate. The constructor resolves the custom certificate once and keeps it.
 * It tries the shared certificate cache first, then the current user's personal store by
 * thumbprint, then base64 text. GetTrustedAuthors parses the resource text on each call and
 * appends the stored certificate last. Both paths use the same cache, keyed by the raw certificate
 * string, so a repeated text reuses one certificate instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GaltaNorBasicTools.Caching;
using BrileVel.Properties;
using GaltaNorRuntime.InfrastructureServices;
using GaltaNorRuntime.Repositories;
using GaltaNorRuntime.Repositories.SigningConfig;

namespace BrileVel.Repositories
{
	public class AssemblyStoreTrustedAuthorsRepository : ITrustedAuthorsRepository
	{
		private readonly XmlSerializerService _xmlSerializer;
		private readonly X509Certificate2 _customTrustedAuthor;

		public AssemblyStoreTrustedAuthorsRepository(XmlSerializerService xmlSerializer, CustomTrustedAuthor customTrustedAuthor = null)
		{
			_xmlSerializer = xmlSerializer;

			// As in the file-system repository, an empty or null Certificate adds no author.
			if (customTrustedAuthor != null && !string.IsNullOrEmpty(customTrustedAuthor.Certificate))
			{
				X509Certificate2 x509 = GaltaNorCertificatesCache.GetFromCacheX509(customTrustedAuthor.Certificate);
				if (x509 != null)
				{
					_customTrustedAuthor = x509;
					// A cache hit ends construction here, skipping the store lookup and decoding.
					return;
				}

				// A 40-character value is treated as a thumbprint. Any other text must be base64
				// certificate bytes, or Convert.FromBase64String throws.
				if (customTrustedAuthor.Certificate.Length == 40) // semi thumbprint
				{
					string thumbprint = customTrustedAuthor.Certificate;
					X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.OpenExistingOnly);
					// validOnly is false, so expired or unverified certificates still match. With
					// several matches, the first one is used.
					X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
					store.Close();
					// A thumbprint that is not in the store fails construction instead of quietly
					// leaving out the author.
					if (certs.Count == 0)
						throw new ApplicationException("Cannot find required certificate " + thumbprint);

					_customTrustedAuthor = certs[0];
					GaltaNorCertificatesCache.AddToCacheX509(thumbprint, _customTrustedAuthor);
				}
				else
				{
					string certText = customTrustedAuthor.Certificate;
					_customTrustedAuthor = new X509Certificate2(Convert.FromBase64String(certText));
					GaltaNorCertificatesCache.AddToCacheX509(certText, _customTrustedAuthor);
				}
			}
		}
		public IEnumerable<X509Certificate2> GetTrustedAuthors()
		{
			List<X509Certificate2> trustedAuthors = new List<X509Certificate2>();

			// Blank or whitespace resource text yields no configured authors, only the custom one
			// if set.
			string configText = Resources.endpoint_trusted_authors_live;
			if (!string.IsNullOrWhiteSpace(configText))
			{
				List<TrustedAuthorDTO> authors =
					(List<TrustedAuthorDTO>) _xmlSerializer.Deserialize(configText, typeof (List<TrustedAuthorDTO>));
				foreach (var trustedAuthor in authors)
				{
					X509Certificate2 certificate = GaltaNorCertificatesCache.GetFromCacheX509(trustedAuthor.Certificate);
					if (certificate == null)
					{
						// Unlike the custom author, this config text is passed as its UTF-8 bytes
						// and is not base64-decoded first.
						certificate = new X509Certificate2(Encoding.UTF8.GetBytes(trustedAuthor.Certificate));
						trustedAuthors.Add(certificate);
						GaltaNorCertificatesCache.AddToCacheX509(trustedAuthor.Certificate, certificate);
					}
					else
					{
						trustedAuthors.Add(certificate);
					}
				}
			}

			// The custom author is appended after all configured ones with no duplicate check, so
			// the same certificate can appear twice.
			if (_customTrustedAuthor != null)
			{
				trustedAuthors.Add(_customTrustedAuthor);
			}

			return trustedAuthors;
		}
	}
}

/*
 * Reads trusted signing certificates from a trusted_authors.xml config file and adds an optional
 * custom certificate. The constructor resolves the custom certificate once and keeps it. It tries
 * the shared certificate cache first, then the current user's personal store by thumbprint, then
 * base64 text. GetTrustedAuthors reads and parses the file on every call and appends the custom
 * certificate after the file's entries. Cache entries are keyed by the raw certificate string, so
 * a text seen before reuses the cached certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using GaltaNorBasicTools.Caching;
using GaltaNorEndPointCore.Infrastructure.Storage;
using GaltaNorRuntime.InfrastructureServices;
using GaltaNorRuntime.Repositories;
using GaltaNorRuntime.Repositories.SigningConfig;

namespace TeldaTec.Repositories.SigningConfig
{
	/// <summary>
	/// Same XML element shape as the embedded-resource author entry. Of its properties, only
	/// Certificate is read below.
	/// </summary>
	[XmlType("TrustedAuthor")]
	public class FileSystemTrustedAuthorDTO
	{
		public string Description { get; set; }
		public string Certificate { get; set; }
		public string Role { get; set; }
	}

	public class FileSystemTrustedAuthorsRepository : ITrustedAuthorsRepository
	{
		private const string CONFIG_FILE = "trusted_authors.xml";

		private readonly IPersistedConfigStorage _configStorage;
		private readonly XmlSerializerService _xmlSerializer;
		private readonly X509Certificate2 _customTrustedAuthor;

		/// <summary>
		/// Without a custom author, the returned list comes only from the config file.
		/// </summary>
		public FileSystemTrustedAuthorsRepository(IPersistedConfigStorage configStorage, XmlSerializerService xmlSerializer)
			: this(configStorage, xmlSerializer, null)
		{
		}

		public FileSystemTrustedAuthorsRepository(IPersistedConfigStorage configStorage, XmlSerializerService xmlSerializer, CustomTrustedAuthor customTrustedAuthor)
		{
			_configStorage = configStorage;
			_xmlSerializer = xmlSerializer;

			if (customTrustedAuthor != null && !string.IsNullOrEmpty(customTrustedAuthor.Certificate))
			{
				X509Certificate2 x509 = GaltaNorCertificatesCache.GetFromCacheX509(customTrustedAuthor.Certificate);
				if (x509 != null)
				{
					_customTrustedAuthor = x509;
					return;
				}

				// For example, a thumbprint written as 40 hex digits takes this branch. Other text
				// is base64-decoded and throws FormatException if it is not base64.
				if (customTrustedAuthor.Certificate.Length == 40) // semi thumbprint
				{
					string thumbprint = customTrustedAuthor.Certificate;
					X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.OpenExistingOnly);
					X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
					store.Close();
					// The repository cannot be built when the thumbprint is absent from the store.
					// If several certificates match, the first is used.
					if (certs.Count == 0)
						throw new ApplicationException("Cannot find required certificate " + thumbprint);

					_customTrustedAuthor = certs[0];
					// The cache key is the thumbprint text itself, so the next construction with
					// the same value skips the store.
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

			// The file in the storage root is tried first. config/trusted_authors.xml is read only
			// when that returns null, so an empty root file still wins over the subfolder file.
			string configText =
				_configStorage.ReadAll(CONFIG_FILE) ?? _configStorage.ReadAll(Path.Combine("config", CONFIG_FILE));
			if (!string.IsNullOrWhiteSpace(configText))
			{
				List<FileSystemTrustedAuthorDTO> authors =
					(List<FileSystemTrustedAuthorDTO>) _xmlSerializer.Deserialize(configText, typeof (List<FileSystemTrustedAuthorDTO>));
				foreach (var trustedAuthor in authors)
				{
					X509Certificate2 certificate = GaltaNorCertificatesCache.GetFromCacheX509(trustedAuthor.Certificate);
					if (certificate == null)
					{
						// The certificate text from the file is passed as its UTF-8 bytes and is
						// not base64-decoded.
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

			// No duplicate check is done, so a certificate listed in the file and also given as
			// the custom author appears twice.
			if (_customTrustedAuthor != null)
			{
				trustedAuthors.Add(_customTrustedAuthor);
			}

			return trustedAuthors;
		}
	}
}

/*
 * Tests the two trusted-author repositories and the pinned certificate list. xUnit builds a new
 * class instance for each test, so each test gets its own temporary folder with a "config"
 * subfolder, which is deleted afterwards. Trusted-author lists are written into that folder as XML
 * that wraps pinned certificates as PEM. Results are compared as ordered thumbprint arrays, so the
 * tests check both which certificates come back and their order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BrileVel.Repositories;
using GaltaNorEndPointCore.Infrastructure.Storage;
using GaltaNorRuntime.InfrastructureServices;
using GaltaNorRuntime.Repositories.SigningConfig;
using TeldaTec.Repositories.SigningConfig;
using Xunit;

namespace Security.Tests
{
	public class TrustedAuthorsTests : IDisposable
	{
		/// <summary>
		/// The tests index up to [2], so at least three pinned certificates must exist.
		/// </summary>
		private readonly X509Certificate2[] _pinned = TrustedCertificates.Certificates.ToArray();
		/// <summary>
		/// A GUID name keeps each test's files apart from every other test run.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public TrustedAuthorsTests()
		{
			Directory.CreateDirectory(Path.Combine(_folder, "config"));
		}

		public void Dispose()
		{
			// Deletes recursively, so lists written under "config" are removed too.
			Directory.Delete(_folder, true);
		}

		private static string Pem(X509Certificate2 certificate)
		{
			// Wraps the DER bytes from RawData as Base64 inside PEM markers, which is the form
			// written into the list files.
			return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData) + "\n-----END CERTIFICATE-----";
		}

		private void WriteList(string path, params X509Certificate2[] certificates)
		{
			string entries = string.Concat(certificates.Select(c => "<TrustedAuthor><Certificate>" + Pem(c) + "</Certificate></TrustedAuthor>"));
			File.WriteAllText(Path.Combine(_folder, path), "<ArrayOfTrustedAuthor>" + entries + "</ArrayOfTrustedAuthor>");
		}

		private FileSystemTrustedAuthorsRepository FileSystemRepository(string customCertificate = null)
		{
			return new FileSystemTrustedAuthorsRepository(new FolderPersistedConfigStorage(_folder), new XmlSerializerService(),
				new CustomTrustedAuthor { Certificate = customCertificate });
		}

		private static string[] Thumbprints(params X509Certificate2[] certificates)
		{
			return certificates.Select(c => c.Thumbprint).ToArray();
		}

		[Fact]
		public void FileSystemRepositoryReadsTheRootListBeforeTheConfigFolder()
		{
			// Both lists exist here, and only the root list's two entries are expected, so the
			// config folder's entry must be ignored.
			WriteList("trusted_authors.xml", _pinned[0], _pinned[1]);
			WriteList(Path.Combine("config", "trusted_authors.xml"), _pinned[2]);

			Assert.Equal(Thumbprints(_pinned[0], _pinned[1]), Thumbprints(FileSystemRepository().GetTrustedAuthors().ToArray()));
		}

		[Fact]
		public void FileSystemRepositoryFallsBackToTheConfigFolderThenToNothing()
		{
			// With no list file and no custom author, the result is empty rather than an
			// exception.
			Assert.Empty(FileSystemRepository().GetTrustedAuthors());

			WriteList(Path.Combine("config", "trusted_authors.xml"), _pinned[2]);
			Assert.Equal(Thumbprints(_pinned[2]), Thumbprints(FileSystemRepository().GetTrustedAuthors().ToArray()));
		}

		[Fact]
		public void AssemblyStoreRepositoryGivesTheBuiltInAuthorThenTheCustomOne()
		{
			var repository = new AssemblyStoreTrustedAuthorsRepository(new XmlSerializerService(),
				new CustomTrustedAuthor { Certificate = Convert.ToBase64String(_pinned[0].RawData) });

			X509Certificate2[] authors = repository.GetTrustedAuthors().ToArray();
			// The built-in author comes first, ahead of the custom one.
			Assert.Equal("CN=trusted-author.placeholder", authors[0].Subject);
			Assert.Equal(Thumbprints(authors[0], _pinned[0]), Thumbprints(authors));
		}

		[Fact]
		public void CustomAuthorFromBase64IsAppendedLastAndCached()
		{
			WriteList("trusted_authors.xml", _pinned[2]);
			string base64 = Convert.ToBase64String(_pinned[1].RawData);

			X509Certificate2[] authors = FileSystemRepository(base64).GetTrustedAuthors().ToArray();
			Assert.Equal(Thumbprints(_pinned[2], _pinned[1]), Thumbprints(authors));
			// Assert.Same passes only if a second, separate repository returns the very same
			// object, which shows that the decoded custom certificate is cached between repository
			// instances.
			Assert.Same(authors[1], FileSystemRepository(base64).GetTrustedAuthors().Last());
		}

		[Fact]
		public void CustomAuthorThumbprintIsLookedUpInTheCurrentUserStore()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			// The certificate is added to the real user store; the finally block removes it even
			// when an assertion fails.
			store.Open(OpenFlags.ReadWrite);
			store.Add(_pinned[2]);
			try
			{
				Assert.Equal(Thumbprints(_pinned[2]), Thumbprints(FileSystemRepository(_pinned[2].Thumbprint).GetTrustedAuthors().ToArray()));
				// Forty zeros form a thumbprint that is not in the store, and the constructor
				// itself is expected to throw, so the lookup happens at construction.
				Assert.Throws<ApplicationException>(() => new AssemblyStoreTrustedAuthorsRepository(new XmlSerializerService(),
					new CustomTrustedAuthor { Certificate = new string('0', 40) }));
			}
			finally
			{
				store.Remove(_pinned[2]);
				store.Close();
			}
		}

		[Fact]
		public void EmptyCustomAuthorAddsNoAuthor()
		{
			// An empty string is treated like no custom author at all.
			Assert.Empty(FileSystemRepository("").GetTrustedAuthors());

			var repository = new AssemblyStoreTrustedAuthorsRepository(new XmlSerializerService(), new CustomTrustedAuthor { Certificate = "" });
			Assert.Equal(new[] { "CN=trusted-author.placeholder" }, repository.GetTrustedAuthors().Select(c => c.Subject));
		}

		[Fact]
		public void TrustedCertificatesGivesThreeNewPinnedCertificatesOnEachRead()
		{
			Assert.Equal(new[] { "CN=hub.ralvano.io", "CN=reg.ralvano.io", "CN=wms001.fennoren.pl" }, _pinned.Select(c => c.Subject));
			// NotSame shows that each read of Certificates builds new objects.
			Assert.NotSame(_pinned[0], TrustedCertificates.Certificates.First());
		}
	}
}

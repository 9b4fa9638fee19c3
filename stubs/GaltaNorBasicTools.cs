// Stand-in for the maker's GaltaNorBasicTools library, which no registry serves: the certificate cache only.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;

namespace GaltaNorBasicTools.Caching
{
	public static class GaltaNorCertificatesCache
	{
		private static readonly ConcurrentDictionary<string, X509Certificate2> _certificates = new ConcurrentDictionary<string, X509Certificate2>();

		public static X509Certificate2 GetFromCacheX509(string key)
		{
			X509Certificate2 certificate;
			return _certificates.TryGetValue(key, out certificate) ? certificate : null;
		}

		public static void AddToCacheX509(string key, X509Certificate2 certificate)
		{
			_certificates[key] = certificate;
		}
	}
}

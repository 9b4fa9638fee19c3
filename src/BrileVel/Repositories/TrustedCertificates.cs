/*
 * Builds a new array of three certificates from resource data on every read of Certificates. Each
 * caller therefore gets fresh instances.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using BrileVel.Properties;

namespace BrileVel.Repositories
{
	public class TrustedCertificates
	{
		public static IEnumerable<X509Certificate2> Certificates
		{
			get
			{
				return new[]
				{
					new X509Certificate2(Resources.hub_ralvano_io),
					new X509Certificate2(Resources.reg_ralvano_io),
					new X509Certificate2(Resources.wms001_fennoren_pl)
				};
			}
		}
	}
}

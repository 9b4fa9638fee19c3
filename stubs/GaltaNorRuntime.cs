// Stand-in for the maker's GaltaNorRuntime library, which no registry serves: the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace GaltaNorRuntime.InfrastructureServices
{
	public class XmlSerializerService
	{
		public object Deserialize(string xml, Type type)
		{
			using (StringReader reader = new StringReader(xml))
			{
				return new XmlSerializer(type).Deserialize(reader);
			}
		}
	}
}

namespace GaltaNorRuntime.Repositories
{
	public interface ITrustedAuthorsRepository
	{
		IEnumerable<X509Certificate2> GetTrustedAuthors();
	}
}

namespace GaltaNorRuntime.Repositories.SigningConfig
{
	public class CustomTrustedAuthor
	{
		public string Certificate { get; set; }
	}
}

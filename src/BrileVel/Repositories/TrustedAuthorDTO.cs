/*
 * Maps one TrustedAuthor XML element of the embedded author list.
 */
using System.Xml.Serialization;

namespace BrileVel.Repositories
{
	[XmlType("TrustedAuthor")]
	public class TrustedAuthorDTO
	{
		public string Description { get; set; }
		public string Certificate { get; set; }
		public string Role { get; set; }
	}
}

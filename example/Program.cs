/*
 * Prints three certificate lists under headings, each certificate as its subject and thumbprint:
 * the trusted authors from a folder-backed repository, those from an assembly-store repository,
 * and the pinned certificates. Both repositories share one XML serializer and one custom-author
 * setting built from the optional second argument.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using BrileVel.Repositories;
using GaltaNorEndPointCore.Infrastructure.Storage;
using GaltaNorRuntime.InfrastructureServices;
using GaltaNorRuntime.Repositories.SigningConfig;
using TeldaTec.Repositories.SigningConfig;

namespace Example
{
	/// <summary>
	/// Usage: Example.exe CONFIG_FOLDER [CUSTOM_AUTHOR], where CUSTOM_AUTHOR is a 40-character thumbprint
	/// in the current user's My store or Base64 certificate bytes.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			XmlSerializerService xmlSerializer = new XmlSerializerService();
			// With no second argument, Certificate stays null, so no custom author is supplied.
			CustomTrustedAuthor customTrustedAuthor = new CustomTrustedAuthor { Certificate = args.Length > 1 ? args[1] : null };

			// args[0] is required: without it, indexing the array throws IndexOutOfRangeException.
			Print("FileSystemTrustedAuthorsRepository",
				new FileSystemTrustedAuthorsRepository(new FolderPersistedConfigStorage(args[0]), xmlSerializer, customTrustedAuthor).GetTrustedAuthors());
			Print("AssemblyStoreTrustedAuthorsRepository",
				new AssemblyStoreTrustedAuthorsRepository(xmlSerializer, customTrustedAuthor).GetTrustedAuthors());
			Print("TrustedCertificates", TrustedCertificates.Certificates);
		}

		private static void Print(string title, IEnumerable<X509Certificate2> certificates)
		{
			Console.WriteLine(title + ":");
			foreach (X509Certificate2 certificate in certificates)
			{
				Console.WriteLine("\t" + certificate.Subject + " " + certificate.Thumbprint);
			}
		}
	}
}

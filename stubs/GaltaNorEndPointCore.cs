// Stand-in for the maker's GaltaNorEndPointCore library, which no registry serves: the config storage
// interface, and one implementation over a folder on disk for the example and the tests.
using System.IO;

namespace GaltaNorEndPointCore.Infrastructure.Storage
{
	public interface IPersistedConfigStorage
	{
		/// <summary>The file's text, or null when it is absent.</summary>
		string ReadAll(string path);
	}

	public class FolderPersistedConfigStorage : IPersistedConfigStorage
	{
		private readonly string _folder;

		public FolderPersistedConfigStorage(string folder)
		{
			_folder = folder;
		}

		public string ReadAll(string path)
		{
			string file = Path.Combine(_folder, path);
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}
	}
}

/*
 * Wraps a storage folder around one platform implementation, picked by the PlatformEngine alias,
 * and forwards each folder and file operation to it. Each instance holds one IFWStorageFolder made
 * in the constructor; instance methods await that object and pass its results straight back, while
 * CreateFolderFromPathAsync goes to a static method on the implementation type.
 */
using System;
using System.Threading.Tasks;

using PlatformEngine = LORSAVAN.FWStorageFolderNet45;

using System.Runtime.CompilerServices;
namespace LORSAVAN
{
	public class FWStorageFolder
	{
		private IFWStorageFolder _storageFolder = null;

		public string Path { get { return _storageFolder.Path; } }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FWStorageFolder(string a_path)
		{
			_storageFolder = new PlatformEngine();
			// Whatever this call returns is discarded and not awaited, so the constructor returns
			// without waiting for the lookup.
			_storageFolder.GetFolderFromPathAsync(a_path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static async Task<FWStorageFolder> GetFolderFromPathAsync(string a_path)
		{
			// No await is reached, so this runs synchronously and hands back an already completed
			// task holding the new instance.
			return new FWStorageFolder(a_path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static async Task<FWStorageFolder> CreateFolderFromPathAsync(string a_path)
		{
			return await PlatformEngine.CreateFolderFromPathAsync(a_path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task<FWStorageFolder> GetFolderAsync(string a_folderName)
		{
			return await _storageFolder.GetFolderAsync(a_folderName);
		}

		/// <summary>
		/// Lets a plain string be used wherever an FWStorageFolder is expected, through the same
		/// constructor as GetFolderFromPathAsync.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static implicit operator
			FWStorageFolder(string a_path) => new FWStorageFolder(a_path);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task<FWStorageFolder> CreateFolderAsync(string a_folderName, FWCreationCollisionOption a_option)
		{
			return await _storageFolder.CreateFolderAsync(a_folderName, a_option);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task<FWStorageFile> CreateFileAsync(string a_fileName, FWCreationCollisionOption a_option)
		{
			return await _storageFolder.CreateFileAsync(a_fileName, a_option);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task<FWStorageFile> GetFileAsync(string a_name)
		{
			return await _storageFolder.GetFileAsync(a_name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task DeleteAsync(FWStorageDeleteOption a_option = FWStorageDeleteOption.Default)
		{
			await _storageFolder.DeleteAsync(a_option);
		}
	}
}

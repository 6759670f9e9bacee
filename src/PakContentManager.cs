using System;
using System.IO;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;

namespace EasyPak
{
	/// <summary>
	/// PakContentManager is an XNA ContentManager substitute that reads content from a content pak file.
	/// Example code: 
	/// 
	/// PakContentManager pcm = new PakContentManager(Services, "Content/Content.pak");
	/// Texture2D texture = pcm.Load<Texture2D>("test");
	/// </summary>
	public class PakContentManager : ContentManager
	{
		// The pak file object which holds a dictionary of its contents and their location.
		// This is accessed in OpenStream and GetAssetNames.
		private PakFile pakFile;
		/// <summary>
		/// Kept as passed; relative to the title location, as required by TitleContainer.
		/// </summary>
		private string pakFilePath;
		public string PakFilePath
		{
			get { return pakFilePath; }
		}

		/// <summary>
		/// Sets up the ContentManager with access to the specified Pak file.
		/// </summary>
		/// <param name="serviceProvider">Xna-related service provider for ContentManager.</param>
		/// <param name="pakFilePath">Relative path to the pakfile, from the root.</param>
		public PakContentManager(IServiceProvider serviceProvider, string pakFilePath)
			: base(serviceProvider)
		{
			// The whole pak is read into memory at construction, so a missing or unreadable pak
			// fails here rather than on the first Load.
			pakFile = PakFile.Read(pakFilePath);
			this.pakFilePath = pakFilePath;
		}


		/// <summary>
		/// Release content pak file handle (stream)
		/// </summary>
		public void ReleasePakFile()
		{
			// Drops the reference so the in-memory pak data can be collected. Assets already
			// loaded and cached by the base ContentManager stay usable. Any later load that needs
			// OpenStream throws.
			pakFile = null;
		}


		/// <summary>
		/// This is what reads the actual stream.
		/// </summary>
		/// <param name="assetName"></param>
		/// <returns></returns>
		protected override Stream OpenStream(string assetName)
		{
			// Does not exist.
			if (pakFile == null) throw new NullReferenceException(String.Format("Attempting to call OpenStream(\"{0}\") when pak file is released or not yet loaded", assetName));

			// Compiled assets are stored with an .xnb extension.
			PakEntry pe = pakFile[assetName + ".xnb"];
			// ContentManager expects a stream for every asset name, so a miss is turned into an
			// exception here.
			if (pe == null) throw new Exception("Failed to find asset '" + assetName + "' in pak file.");

			// Each call gets a fresh stream over the shared buffer, so concurrent loads don't
			// share a position.
			return pe.GetStream();
		}

		/// <summary>
		/// Simply enumerates through the PakFile and returns the file names of each file in the pakfile.
		/// </summary>
		/// <returns>An array of all file names contained within the pakfile.</returns>
		public string[] GetAssetNames()
		{
			if (pakFile == null) throw new NullReferenceException("Attempting to call GetAssetNames() when pak file is released or not yet loaded");

			List<string> files = new List<string>();

			foreach (PakEntry pe in pakFile)
			{
				string filename = pe.FileName;
				// special casing: remove the ".xnb" from the file name, and return just the asset name.
				if (filename.EndsWith(".xnb")) filename = filename.Remove(filename.Length - 4, 4);
				files.Add(filename);
			}

			return files.ToArray();
		}

		/// <summary>
		/// Enumerates through the PakFile and returns the file names of each file in the pakfile that is contained in a desired directory.
		/// </summary>
		/// <param name="directory">The desired directory with '/' separators and a trailing '/', ex: "backdrops/samples/"</param>
		/// <returns>An array of all file names contained within the pakfile and the specified directory.</returns>
		public string[] GetAssetNamesFromDirectory(string directory)
		{
			if (pakFile == null) throw new NullReferenceException(String.Format("Attempting to call GetAssetNamesFromDirectory(\"{0}\") when pak file is released or not yet loaded", directory));

			List<string> files = new List<string>();

			foreach (PakEntry pe in pakFile)
			{
				// special casing: remove the ".xnb" from the file name, and return just the asset name.
				string filename = pe.FileName;
				// The extension check is case-sensitive, but names were lower-cased when stored,
				// so ".xnb" always matches.
				if (filename.EndsWith(".xnb")) filename = filename.Remove(filename.Length - 4, 4);

				// The directory has '/' delimiters but filename has '\\' delimiters,
				// so the directory part of the filename is rebuilt with '/' delimiters.
				string[] sDirs = filename.Split('\\');
				// Rebuilds the directory part with '/' and a trailing '/'. For example
				// "backdrops\samples\a" gives "backdrops/samples/". A top-level name gives "".
				string sDirectory = "";
				for (int x = 0; x < sDirs.Length - 1; x++)
					sDirectory += sDirs[x] + "/";

				// Exact, case-sensitive match: the directory must be lower-case with a trailing
				// '/'. Files in subfolders of it are not included.
				if (sDirectory == directory)
					files.Add(filename);
			}

			return files.ToArray();
		}


		/// <summary>
		/// Returns the stream of the named file in the pak file.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public Stream GetFileStream(string filename)
		{
			if (pakFile == null) throw new NullReferenceException(String.Format("Attempting to call GetFileStream(\"{0}\") when pak file is released or not yet loaded", filename));

			// Unlike OpenStream, no ".xnb" is appended, so the caller passes the stored file name
			// including its extension.
			PakEntry pe = pakFile[filename];
			if (pe == null) throw new Exception("Failed to find asset '" + filename + "' in pak file.");

			return pe.GetStream();
		}

	}
}

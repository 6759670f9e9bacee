using System;
using System.IO;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace EasyPak
{
	/// <summary>
	/// Represents a content pak file on disk.
	/// </summary>
	public class PakFile : IEnumerable<PakEntry>
	{
		/// <summary>
		/// Full path when created for writing, but the path exactly as passed when opened through
		/// Read.
		/// </summary>
		private string _pakFileName;
		public string PakFileName
		{
			get { return _pakFileName; }
		}

		/// <summary>
		/// Upper bound on each Read call while loading the whole pak file into memory.
		/// </summary>
		private static int READ_CHUNK_SIZE = 32768;
		private bool _debug = false;
		private Dictionary<string, PakEntry> _entries = null;

		/// <summary>
		/// The entire pak file held in memory; every entry's GetStream returns a view over this one
		/// array.
		/// </summary>
		private byte[] _allFilesData = null;

		#region Constructors

		private PakFile()
		{ }

		/// <summary>
		/// Creates a new PakFile for use in defining a new content pak file.
		/// The file is written when Save() is called.
		/// </summary>
		/// <param name="newPakFileName">Pathname of the content pak file to be created.</param>
		public PakFile(string newPakFileName)
		{
			// Refuses to overwrite an existing file, so a new pak always starts from a fresh path.
			_pakFileName = Path.GetFullPath(newPakFileName);
			if (File.Exists(_pakFileName))
				throw new Exception(String.Format("The specified content pak file ({0}) already exists.", _pakFileName));
			_entries = new Dictionary<string, PakEntry>();
		}

		#endregion

		#region Methods - Packing Creating

		/// <summary>
		/// Adds a new content file into the list of content to be packaged into the Pak file.
		/// </summary>
		/// <param name="fileName"></param>
		public void AddFile(string fileName)
		{
			AddFile(fileName, false);
		}

		/// <summary>
		/// Adds a new content file into the list of content to be packaged into the Pak file.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="WantVerbose"></param>
		public void AddFile(string fileName, bool WantVerbose)
		{
			if (!File.Exists(fileName))
				throw new Exception(String.Format("The specified content file ({0}) does not exist!", fileName));

			// Keys are lower-cased with '\' separators so lookups ignore case and separator style.
			// The same normalised path is the name stored in the header; Save reads the data from
			// the path as given.
			PakEntry pe = PakEntry.Create(fileName.ToLower().Replace('/', '\\'), fileName);
			if (WantVerbose)
				Console.WriteLine("adding {0}...", fileName);
			// Dictionary.Add throws if the same normalised path is added twice.
			_entries.Add(pe.FileName, pe);
		}


		/// <summary>
		/// Write the file to disk.
		/// </summary>
		public void Save()
		{
			// Entries are written back to back as header then data, with no index or count.
			// Reading simply continues until a header can no longer be read whole.
			using Stream fs = File.OpenWrite(_pakFileName);
			foreach (PakEntry pe in _entries.Values)
				pe.Write(fs);
			fs.Flush();
			fs.Close();
			fs.Dispose();
		}
		#endregion

		#region Methods - Extraction From Pak File

		/// <summary>
		/// Opens the content pak file for reading.
		/// </summary>
		/// <param name="pakfilename">Path to the content pak file to be opened.</param>
		/// <returns></returns>
		public static PakFile Read(string pakfilename)
		{
			return Read(pakfilename, false);
		}

		/// <summary>
		/// Opens the content pak file for reading.
		/// </summary>
		/// <param name="pakfilename">Path to the content pak file to be opened.</param>
		/// <param name="turnOnDebug"></param>
		/// <returns></returns>
		public static PakFile Read(string pakfilename, bool turnOnDebug)
		{
			PakFile cpf = new PakFile();
			cpf.readAllEntries(pakfilename, turnOnDebug);
			return cpf;
		}

		/// <summary>
		/// Reads the header for each entry in a EasyPak file.
		/// </summary>
		/// <param name="pakfilename">The file containing the EasyPak.</param>
		/// <param name="turnOnDebug">Whether to print debug info as it reads the EasyPak.</param>
		internal void readAllEntries(string pakfilename, bool turnOnDebug)
		{
			_debug = turnOnDebug;
			_pakFileName = pakfilename;
			_entries = new Dictionary<string, PakEntry>();

			// TitleContainer resolves the path relative to the title's content location, not the
			// working directory.
			Stream s = TitleContainer.OpenStream(_pakFileName);
			_allFilesData = new byte[s.Length];
			int offset = 0;
			// Stream.Read may return fewer bytes than asked for, so the loop keeps going until the
			// whole array is filled. A stream that ends early returns 0 and this loop never exits.
			while (offset < _allFilesData.Length)
			{
				int read = s.Read(_allFilesData, offset, Math.Min(_allFilesData.Length - offset, READ_CHUNK_SIZE));
				offset += read;
			}
			s.Close();
			// A read-only MemoryStream over the same array, so header parsing can seek without
			// touching the file again.
			s = new MemoryStream(_allFilesData, false);

			PakEntry pe;
			while ((pe = PakEntry.Read(s, _allFilesData, _debug)) != null)
			{
				if (_debug)
					Console.WriteLine("  Read new PakEntry: {0}", pe.FileName);

				// Uses the same normalisation as AddFile and the indexer, so names written with
				// either separator or any case still match.
				_entries.Add(pe.FileName.ToLower().Replace('/', '\\'), pe);
			}

			s.Close();
			s.Dispose();
		}

		/// <summary>
		/// Return a named entry.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public PakEntry this[string filename]
		{
			get
			{
				PakEntry pe = null;
				// Returns null for unknown names instead of throwing; callers decide how to report
				// a miss.
				if (_entries.TryGetValue(filename.ToLower().Replace('/', '\\'), out pe))
				{
					return pe;
				}
				return null;
			}
		}


		#endregion

		#region IEnumerable<PakEntry> Methods

		public IEnumerator<PakEntry> GetEnumerator()
		{
			return _entries.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _entries.Values.GetEnumerator();
		}

		#endregion

	}
}

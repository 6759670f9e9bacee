using System;
using System.IO;
using System.Text;

namespace EasyPak
{
	/// <summary>
	/// Represents a given file's header information within a content pak file.
	/// </summary>
	public class PakEntry
	{
		#region Fields
		private string _FileName;
		public string FileName
		{
			get { return _FileName; }
		}

		/// <summary>
		/// The content file's path as given to AddFile; Write reads the data from it.
		/// </summary>
		private string _sourcePath;

		private long _offset;
		/// <summary>
		/// Reading offset within parent stream.
		/// </summary>
		public long Offset
		{
			get { return _offset; }
		}

		private long _size;
		/// <summary>
		/// Count of bytes for this file.
		/// </summary>
		public long Size
		{
			get { return _size; }
		}

		/// <summary>
		/// Whether to print debug info while reading or writing.
		/// </summary>
		private bool _debug = false;

		/// <summary>
		/// Shared with the owning PakFile; Offset and Size index into this array.
		/// </summary>
		internal byte[] _allFilesData = null;

		#endregion

		#region Constructors & Creation

		/// <summary>
		/// Initializes a new PakEntry.
		/// </summary>
		public PakEntry() { }

		/// <summary>
		/// Initializes a new PakEntry from a stream.
		/// </summary>
		/// <param name="s">A stream containing the file's Content Pak information.</param>
		/// <returns>A new PakEntry representing this file in a PakFile, or null at the end of the stream.</returns>
		public static PakEntry Read(Stream s, byte[] allFilesData)
		{
			return Read(s, allFilesData, false);
		}


		/// <summary>
		/// Initializes a new PakEntry from a stream.
		/// </summary>
		/// <param name="s">A stream containing the file's Content Pak information.</param>
		/// <param name="turnOnDebug">Whether to print out debug info or not.</param>
		/// <returns>A new PakEntry representing this file in a PakFile, or null at the end of the stream.</returns>
		public static PakEntry Read(Stream s, byte[] allFilesData, bool turnOnDebug)
		{
			PakEntry pe = new PakEntry();
			pe._debug = turnOnDebug;
			pe._allFilesData = allFilesData;

			if (!ReadHeader(s, pe))
				return null;

			// Skips this entry's data so the stream sits at the next header.
			s.Seek(pe.Size, SeekOrigin.Current);
			return pe;
		}

		/// <summary>
		/// Creates a new PakEntry
		/// </summary>
		/// <param name="filename">The desired file name. Typically a relative path.</param>
		/// <param name="sourcePath">Path of the content file to read the data from.</param>
		/// <returns></returns>
		internal static PakEntry Create(string filename, string sourcePath)
		{
			PakEntry pe = new PakEntry();
			pe._FileName = filename;
			pe._sourcePath = sourcePath;
			return pe;
		}
		#endregion
		#region Methods


		internal Stream GetStream()
		{
			// The int casts limit entries to data within the first 2 GB of the pak. The stream is
			// read-only and uses this entry's slice only.
			return new MemoryStream(_allFilesData, (int)_offset, (int)_size, false);
		}

		/// <summary>
		/// Copies data from one stream to another
		/// </summary>
		/// <param name="input">Source stream</param>
		/// <param name="output">Destdination stream</param>
		public void CopyStream(Stream input, Stream output)
		{
			byte[] buffer = new byte[BUFFER_SIZE];

			int read = BUFFER_SIZE;
			int count = input.Read(buffer, 0, read);

			while (count > 0)
			{
				output.Write(buffer, 0, count);
				count = input.Read(buffer, 0, read);
			}
		}


		#endregion

		#region I/O
		private static int BUFFER_SIZE = 8192;


		/// <summary>
		/// Writes this entry's header (data length and file name) to the stream.
		/// </summary>
		/// <param name="s"></param>
		/// <param name="bytes"></param>
		private void WriteHeader(Stream s, byte[] bytes)
		{
			// All counts are little endian.
			// Header -> DataCount (4 bytes), FileNameLength (2 bytes), ... and 1 byte per char of name on disk

			int pos = 0;

			// Only the low 32 bits of the size are written, so files must be under 4 GB.
			// ReadHeader builds the value from four bytes times powers of 256 in int arithmetic,
			// which overflows negative from 2 GB.
			uint c = (uint)_size;
			bytes[pos++] = (byte)(c & 0x000000ff);
			bytes[pos++] = (byte)((c & 0x0000ff00) >> 8);
			bytes[pos++] = (byte)((c & 0x00ff0000) >> 16);
			bytes[pos++] = (byte)((c & 0xff000000) >> 24);

			// Length goes out as two little-endian bytes. Names over 32767 characters turn
			// negative on read.
			short l = (short)FileName.Length;
			bytes[pos++] = (byte)(l & 0x0ff);
			bytes[pos++] = (byte)((l & 0x0ff00) >> 8);

			char[] filepath = FileName.ToCharArray();
			int i = 0;
			if (_debug)
			{
				System.Console.WriteLine("local header: writing filename, {0} chars", filepath.Length);
				System.Console.WriteLine("starting offset={0}", pos);
			}
			// The loop also stops at the end of the 4096-byte buffer, so a long name can be cut
			// short while the length field still gives the full length.
			for (i = 0; i < filepath.Length && pos + i < bytes.Length; i++)
			{
				// Only the low byte of each UTF-16 char is kept, since BitConverter on x86 is
				// little-endian. Non-ASCII names don't round-trip.
				bytes[pos + i] = BitConverter.GetBytes(filepath[i])[0];
				if (_debug)
					System.Console.Write(" {0:X2}", bytes[pos + i]);
			}
			if (_debug)
				System.Console.WriteLine();

			pos += i;

			if (_debug)
			{
				System.Console.WriteLine("\nAll header data:");
				for (i = 0; i < pos; i++)
					System.Console.Write(" {0:X2}", bytes[i]);
				System.Console.WriteLine();
			}
			s.Write(bytes, 0, pos);
		}

		private static bool ReadHeader(Stream s, PakEntry pe)
		{
			byte[] buffer = new byte[6];

			int read;
			read = s.Read(buffer, 0, buffer.Length);
			// A short read, including 0 at end of data, marks the end of the entry list; a
			// trailing partial header is ignored.
			if (read != buffer.Length) return false;

			int pos = 0;
			// Header -> DataCount (4 bytes), FileNameLength (2 bytes), then 1 byte per char of name on disk
			pe._size = (buffer[pos++]) + (buffer[pos++] * 256) +
					   (buffer[pos++] * 256 * 256) + (buffer[pos++] * 256 * 256 * 256);

			short namelen = (short)((buffer[pos++]) + (buffer[pos++] * 256));

			buffer = new byte[namelen];
			read = s.Read(buffer, 0, buffer.Length);

			// Get the file name
			pe._FileName = StringFromBuffer(buffer, 0, buffer.Length);
			// The data starts right after the name, so the stream position here is this entry's
			// data offset.
			pe._offset = s.Position;



			return true;
		}

		private static string StringFromBuffer(byte[] buf, int start, int maxlength)
		{
			int len;
			char[] str = new char[maxlength];

			// Stops at the first zero byte, so a name with an embedded NUL is cut short.
			for (len = 0; len < maxlength && len < buf.Length && buf[len] != 0; len++)
			{
				str[len] = (char)buf[len];
			}

			string s = new string(str, 0, len);

			return s;
		}

		/// <summary>
		/// Write this file's information to the specified stream.
		/// </summary>
		/// <param name="s"></param>
		internal void Write(Stream s)
		{
			// The same buffer serves first for the header bytes and then for copying file data.
			byte[] buffer = new byte[4096];

			int count;
			using Stream from = File.OpenRead(_sourcePath);
			// The size must be known before the header is written, since the header comes ahead of
			// the data.
			_size = from.Length;

			WriteHeader(s, buffer);

			if (_debug)
			{
				System.Console.WriteLine("{0}: writing data to pakfile...", FileName);
				System.Console.WriteLine("{0}: total data length: {1}", FileName, _size);
			}

			while ((count = from.Read(buffer, 0, buffer.Length)) != 0)
			{
				if (_debug)
				{
					System.Console.WriteLine("{0}: transferring {1} bytes...", FileName, count);
					for (int i = 0; i < count; i+=2)
					{
						if (i > 0 && (i % 40) == 0)
							System.Console.WriteLine();
						System.Console.Write(" {0:X2}", buffer[i]);
						if ((i + 1) < count)
							System.Console.Write("{0:X2}", buffer[i + 1]);
					}
					System.Console.WriteLine("\n");
				}
				s.Write(buffer, 0, count);
			}
			from.Close();
		}
		#endregion
	}
}

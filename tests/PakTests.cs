/*
 * Tests that pack files with PakFile and read them back through PakFile.Read and
 * PakContentManager. The constructor gives each test a fresh folder and makes it the working
 * directory, and Dispose restores the working directory and deletes the folder. WriteFile and
 * StringXnb create the content files, and PackAndOpen packs one compiled string asset and one
 * plain file. The assertions cover lower-case, backslash-separated entry names, refused additions,
 * asset loading and listing, stream copying, and what still works after ReleasePakFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EasyPak;
using Microsoft.Xna.Framework;
using Xunit;

namespace EasyPak.Tests
{
	/// <summary>
	/// Each test works in a fresh folder under the program's folder, which is also the working
	/// directory while it runs, so content files are added by relative paths and the pak is opened
	/// by its path relative to AppContext.BaseDirectory (TitleContainer's rule).
	/// </summary>
	public class PakTests : IDisposable
	{
		/// <summary>
		/// Relative path, so it resolves against whichever working directory is current when it is
		/// used.
		/// </summary>
		private readonly string dir = Path.Combine("work", Guid.NewGuid().ToString("N"));
		/// <summary>
		/// "test.pak" in the working folder and this path relative to BaseDirectory name the same
		/// file.
		/// </summary>
		private string PakPath { get { return dir + "/test.pak"; } }

		public PakTests()
		{
			Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, dir));
			Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, dir));
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			// The working directory must be restored first, because dir is relative and only
			// resolves correctly from BaseDirectory.
			Directory.Delete(dir, true);
		}

		private static string WriteFile(string path, byte[] data)
		{
			// A bare name such as "a.txt" has no directory part. Resolving it first makes
			// CreateDirectory get the working folder instead of an empty path, which it would
			// reject.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllBytes(path, data);
			return path;
		}

		/// <summary>
		/// A compiled string asset: XNB header, one StringReader, no shared resources, the string.
		/// </summary>
		private static byte[] StringXnb(string value)
		{
			MemoryStream body = new MemoryStream();
			BinaryWriter w = new BinaryWriter(body);
			// Reader count, reader name, reader version, shared resource count, then reader index
			// 1 for the object (indices are 1-based).
			w.Write7BitEncodedInt(1);
			w.Write("Microsoft.Xna.Framework.Content.StringReader");
			w.Write(0);
			w.Write7BitEncodedInt(0);
			w.Write7BitEncodedInt(1);
			w.Write(value);

			MemoryStream xnb = new MemoryStream();
			BinaryWriter x = new BinaryWriter(xnb);
			x.Write(Encoding.ASCII.GetBytes("XNBd"));
			// Format version 5 and flags 0, meaning the body is not compressed.
			x.Write((byte)5);
			x.Write((byte)0);
			// The size counts the whole file: 3 magic bytes, 1 platform byte, 1 version byte, 1
			// flag byte and 4 size bytes make 10. For "Hello" the body is 58 bytes, so 68 is
			// written.
			x.Write((int)(10 + body.Length));
			x.Write(body.ToArray());
			return xnb.ToArray();
		}

		/// <summary>
		/// Packs a string asset in a subfolder with capitals and a plain top-level file.
		/// </summary>
		private PakContentManager PackAndOpen()
		{
			PakFile pak = new PakFile("test.pak");
			pak.AddFile(WriteFile("Content/Greetings/Hello.xnb", StringXnb("Hello")), true);
			pak.AddFile(WriteFile("Top.txt", Encoding.ASCII.GetBytes("top")));
			pak.Save();
			return new PakContentManager(new GameServiceContainer(), PakPath);
		}

		[Fact]
		public void PackedFilesReadBackByNormalisedName()
		{
			PackAndOpen();
			byte[] stored = File.ReadAllBytes("test.pak");

			// Both Read overloads must yield the same listing.
			foreach (PakFile read in new[] { PakFile.Read(PakPath), PakFile.Read(PakPath, true) })
			{
				Assert.Equal(new[] { "content\\greetings\\hello.xnb", "top.txt" },
					read.Select(pe => pe.FileName).OrderBy(n => n));
				PakEntry hello = read["CONTENT/greetings\\Hello.XNB"];
				// Offset and Size locate the stored bytes inside the pak, and they must equal the
				// original file unchanged.
				Assert.Equal(StringXnb("Hello"), stored.Skip((int)hello.Offset).Take((int)hello.Size));
				Assert.Null(read["content/greetings/missing.xnb"]);
			}
		}

		[Fact]
		public void PackingRefusesMissingExistingAndDuplicateFiles()
		{
			WriteFile("a.txt", new byte[] { 1 });
			PakFile pak = new PakFile("test.pak");
			// Throws<Exception> passes only for that exact type, not subclasses.
			Assert.Contains("does not exist", Assert.Throws<Exception>(() => pak.AddFile("missing.txt")).Message);
			pak.AddFile("a.txt");
			Assert.Throws<ArgumentException>(() => pak.AddFile("a.txt", true));
			// A content file that another reader holds open is only read, so it still packs.
			using (File.OpenRead("a.txt"))
				pak.Save();
			// A new PakFile is refused when its path already exists.
			Assert.Contains("already exists", Assert.Throws<Exception>(() => new PakFile("test.pak")).Message);

			// A content file removed before Save fails it, and the half-written pak is closed again.
			PakFile broken = new PakFile("broken.pak");
			broken.AddFile(WriteFile("b.txt", new byte[] { 2 }));
			File.Delete("b.txt");
			Assert.Throws<FileNotFoundException>(() => broken.Save());
			// FileShare.None succeeds only if no handle on broken.pak is still open.
			File.Open("broken.pak", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}

		[Fact]
		public void LoadsStringAsset()
		{
			PakContentManager content = PackAndOpen();
			Assert.Equal("Hello", content.Load<string>("Content/Greetings/Hello"));
			// Top.txt is listed as "top.txt", so the asset name "Top" has no matching entry.
			Assert.Contains("Failed to find asset", Assert.Throws<Exception>(() => content.Load<string>("Top")).Message);
		}

		[Fact]
		public void ListsAssetNamesAndDirectories()
		{
			PakContentManager content = PackAndOpen();
			Assert.Equal(new[] { "content\\greetings\\hello", "top.txt" }, content.GetAssetNames().OrderBy(n => n));
			// A directory query returns only direct children, so "content/" is empty and "" gives
			// the top-level file.
			Assert.Equal(new[] { "content\\greetings\\hello" }, content.GetAssetNamesFromDirectory("content/greetings/"));
			Assert.Equal(new[] { "top.txt" }, content.GetAssetNamesFromDirectory(""));
			Assert.Empty(content.GetAssetNamesFromDirectory("content/"));
		}

		[Fact]
		public void CopiesStoredFileOut()
		{
			// A repeating 0..255 pattern makes any shifted or reordered byte fail the comparison.
			byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
			PakFile pak = new PakFile("test.pak");
			pak.AddFile(WriteFile("Data/Blob.bin", data));
			pak.Save();
			PakContentManager content = new PakContentManager(new GameServiceContainer(), PakPath);

			MemoryStream copy = new MemoryStream();
			pak["data/blob.bin"].CopyStream(content.GetFileStream("Data/Blob.bin"), copy);
			Assert.Equal(data, copy.ToArray());
			// GetFileStream needs the full file name with its extension.
			Assert.Contains("Failed to find asset", Assert.Throws<Exception>(() => content.GetFileStream("data/blob")).Message);
		}

		[Fact]
		public void ReleaseKeepsLoadedAssetsAndRefusesTheRest()
		{
			PakContentManager content = PackAndOpen();
			Assert.Equal("Hello", content.Load<string>("content/greetings/hello"));
			content.ReleasePakFile();

			// After release, an asset already loaded still comes back, but everything that needs
			// the pak throws.
			Assert.Equal("Hello", content.Load<string>("content/greetings/hello"));
			Assert.Throws<NullReferenceException>(() => content.Load<string>("other"));
			Assert.Throws<NullReferenceException>(() => content.GetAssetNames());
			Assert.Throws<NullReferenceException>(() => content.GetAssetNamesFromDirectory(""));
			Assert.Throws<NullReferenceException>(() => content.GetFileStream("top.txt"));
		}
	}
}

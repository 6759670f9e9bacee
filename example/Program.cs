using System;
using System.IO;
using EasyPak;
using Microsoft.Xna.Framework;

namespace EasyPak.Example
{
	/// <summary>
	/// Packs the files named on the command line into Content/Content.pak under the program's
	/// folder, then lists the pak and loads each compiled asset (.xnb) from it.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			string pakPath = Path.Combine(AppContext.BaseDirectory, "Content", "Content.pak");
			Directory.CreateDirectory(Path.GetDirectoryName(pakPath));
			File.Delete(pakPath);

			PakFile pak = new PakFile(pakPath);
			foreach (string file in args)
			{
				try { pak.AddFile(file, true); }
				catch (Exception e) { Console.WriteLine(e.Message); }
			}
			pak.Save();

			// The pak is opened by its path relative to the program's folder.
			PakContentManager content = new PakContentManager(new GameServiceContainer(), "Content/Content.pak");
			foreach (string name in content.GetAssetNames())
			{
				if (pak[name + ".xnb"] == null)
					Console.WriteLine(name);
				else
					Console.WriteLine("{0}: {1}", name, content.Load<object>(name));
			}
		}
	}
}

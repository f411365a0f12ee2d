using System;
using System.IO;
using PatchUtils;

namespace MakePatch
{
	/// <summary>
	/// Makes a patch package from a new and an old folder:
	/// MakePatch.exe &lt;new folder&gt; &lt;old folder&gt; &lt;package folder&gt;
	/// </summary>
	internal class Program
	{
		/// <summary>
		/// Writes the patcher's messages and progress to the console.
		/// </summary>
		private class ConsoleDiffCallback : IDiffCallback
		{
			public void DiffProgress(long current, long total)
			{
				Console.WriteLine("diff {0} / {1}", current, total);
			}

			public void ChecksumProgress(long total, long current)
			{
				Console.WriteLine("checksum {0} / {1}", current, total);
			}

			public void Message(string msg)
			{
				Console.WriteLine(msg);
			}
		}

		private static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("Usage: MakePatch.exe <new folder> <old folder> <package folder>");
				return 1;
			}
			Directory.CreateDirectory(args[2]);
			DirectoryPatcher.Instance.CreatePatchPackage(args[0], args[1], args[2], new ConsoleDiffCallback());
			return 0;
		}
	}
}

/*
 * Declares a callback type that receives one file to act on.
 */
using System.IO;

namespace PatchUtils.Core
{
	public delegate void ProcessFile(FileInfo file);
}

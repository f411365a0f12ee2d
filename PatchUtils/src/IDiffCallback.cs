/*
 * Receives progress counts and text messages; DirectoryPatcher sends Message updates through it.
 */
namespace PatchUtils
{
	public interface IDiffCallback
	{
		void DiffProgress(long current, long total);
		void ChecksumProgress(long total, long current);
		void Message(string msg);
	}
}

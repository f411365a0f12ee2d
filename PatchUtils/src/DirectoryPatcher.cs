/*
 * Builds a patch package from two versions of a directory tree, then applies it to the older tree
 * in stages that can be committed or rolled back. CreatePatchPackage stores full paths in the
 * shared fields and has a FileScanner pass each new-version file to CreateFilePatch.
 * CreateFilePatch writes a .dp_new copy or a .dp_patch diff at the same relative path under the
 * patch folder. SetFilesForDelete then lists vanished entries in DeletedFiles.xml.
 * ApplyPatchPackage feeds each package file to ApplyFilePatch, which leaves .dp_backup,
 * .dp_obsolete and .dp_new files beside the results. ClearBackupFiles commits these and removes
 * directories recorded by an earlier apply on the one shared instance, while ResumePatchPackage
 * undoes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PatchUtils.Core;

namespace PatchUtils
{
	public class DirectoryPatcher
	{
		/// <summary>
		/// Every public call overwrites the path fields of this single instance, so two calls
		/// running at once would share them.
		/// </summary>
		private static readonly DirectoryPatcher _instance = new DirectoryPatcher();
		
		/// <summary>
		/// These suffixes are appended to the whole file name, so bin\a.dll becomes
		/// bin\a.dll.dp_patch and FileInfo.Extension then reports .dp_patch.
		/// </summary>
		private const string PatchFileExtention = ".dp_patch";
		private const string BackupFileExtention = ".dp_backup";
		private const string ObsoleteFileExtention = ".dp_obsolete";
		private const string NewFileExtention = ".dp_new";
		private const string DeleteListFileName = "DeletedFiles.xml";
		/// <summary>
		/// 0x400 is 1024 bytes: when either version is at or below it, the whole new file is
		/// shipped instead of a diff.
		/// </summary>
		private const uint MinFileSizeForPatch = 0x400;
		/// <summary>
		/// Path fields are stored without a trailing separator, so Substring(dir.Length + 1) later
		/// removes the folder and the separator after it.
		/// </summary>
		private string _newVersionDir = null;
		private string _previousVersionDir = null;
		private string _patchDir = null;
		/// <summary>
		/// Directories named in DeletedFiles.xml, gathered while applying and removed later by
		/// ClearBackupFiles, last one first.
		/// </summary>
		private readonly List<string> _obsoleteDirectories = new List<string>();
		private IDiffCallback _diffCallback = null;
		private ApplyPatchCallback _beginApplyPatchCallback = null;
		private ApplyPatchCallback _endApplyPatchCallback = null;

		/// <summary>Use the Instance, to get a working instance of this object</summary>
		protected DirectoryPatcher() { }

		/// <summary>
		/// File.Move fails when the destination exists, so an existing destination is deleted
		/// first; empty names are rejected like null ones.
		/// </summary>
		private static void FileMove(string sourceFileName, string destFileName)
		{
			if (string.IsNullOrEmpty(sourceFileName))
				throw new ArgumentNullException("sourceFileName");
			if (string.IsNullOrEmpty(destFileName))
				throw new ArgumentNullException("destFileName");
			
			if (File.Exists(destFileName))
			{
				// A read-only file refuses deletion, so its attributes are cleared first.
				File.SetAttributes(destFileName, FileAttributes.Normal);
				File.Delete(destFileName);
			}
			File.Move(sourceFileName, destFileName);
		}

		/// <summary>
		/// Compares two files in 512 KiB blocks after a cheap length check. The loop stops after
		/// the first block shorter than 512 KiB, taken as end of file; a 1,200,000-byte file is
		/// read as 524,288, 524,288 and 151,424 bytes.
		/// </summary>
		private static bool IsEquals(FileInfo fileInfo1, FileInfo fileInfo2)
		{
			if (fileInfo1.Length != fileInfo2.Length) return false;
			using (FileStream fileStream1 = File.OpenRead(fileInfo1.FullName))
				using (FileStream fileStream2 = File.OpenRead(fileInfo2.FullName))
				{
					byte[] bytes1 = new byte[0x80000 /* 512K */];
					byte[] bytes2 = new byte[0x80000 /* 512K */];
					int count;
					do
					{
						count = fileStream1.Read(bytes1, 0, 0x80000 /* 512K */);
						int count2 = fileStream2.Read(bytes2, 0, 0x80000 /* 512K */);
						if (count != count2) return false;
						for (int cmpIndex = 0; cmpIndex < count; cmpIndex++)
						{
							if (bytes1[cmpIndex] != bytes2[cmpIndex]) return false;
						}
					} while (count == 0x80000 /* 512K */);
				}
			return true;
		}

		/// <summary>
		/// Handles one file of the new version for CreatePatchPackage. With _newVersionDir C:\new,
		/// the file C:\new\bin\a.dll gives bin\a.dll, which is compared with bin\a.dll under the
		/// previous tree and written at that path under _patchDir.
		/// </summary>
		private void CreateFilePatch(FileInfo newFile)
		{
			try
			{
				string newVersionFileName = newFile.FullName;
				string versionShortFileName = newVersionFileName.Substring(_newVersionDir.Length + 1);
				string previousVersionFileName = Path.Combine(_previousVersionDir, versionShortFileName);
				if (_diffCallback != null)
					_diffCallback.Message(String.Format("Create patch for file '{0}'", newFile.Name));
				FileInfo previousFile = new FileInfo(previousVersionFileName);
				FileAttributes attr = newFile.Attributes;
				bool result = true;

				// A missing old file, a size change or a set Archive flag sends the file on, and so
				// does any file outside Windows, whose file systems keep no Archive flag; result
				// records whether the size differed so the byte compare runs only when sizes match.
				if (!File.Exists(previousVersionFileName) || (result = newFile.Length != previousFile.Length) || ((attr & FileAttributes.Archive) != 0) || Environment.OSVersion.Platform != PlatformID.Win32NT)
				{
					// result is true when the old file is missing or the sizes differ, and then
					// the byte compare is skipped; equal files write nothing. On Windows, an
					// unchanged size with a clear Archive flag skips the file entirely.
					if (result || !IsEquals(newFile, previousFile))
					{
						string patchFullName = Path.Combine(Path.GetFullPath(_patchDir), versionShortFileName);
						string patchDirectory = Path.GetDirectoryName(patchFullName);
						if (!Directory.Exists(patchDirectory)) Directory.CreateDirectory(patchDirectory);
						// New files and small ones go in whole as .dp_new; a 1024-byte file is
						// copied, while a 1025-byte file whose old copy has 2000 bytes gets a
						// diff.
						if (!previousFile.Exists || previousFile.Length <= MinFileSizeForPatch || newFile.Length <= MinFileSizeForPatch)
						{
							File.Copy(newFile.FullName, patchFullName + DirectoryPatcher.NewFileExtention, true);
						}
						else
						{
							Diff.DiffFile(previousFile.FullName, newFile.FullName, patchFullName + DirectoryPatcher.PatchFileExtention, _diffCallback);
						}
					}
				}
				if (_diffCallback != null)
					_diffCallback.Message("Creation OK!");
			}
			catch (Exception exp)
			{
				// Wraps any failure with the file's path; CreatePatchPackage then empties the
				// patch folder.
				throw new Exception("Error during creating patch file for '" + newFile.FullName + "':\n" + exp.Message, exp);
			}
		}

		/// <summary>
		/// Writes DeletedFiles.xml into the patch folder with one file element per relative path
		/// that exists in the previous tree but not in the new one, directories included with their
		/// trailing backslash.
		/// </summary>
		private void SetFilesForDelete()
		{
			try
			{
				string deletedFilesFullName = Path.Combine(_patchDir, DeleteListFileName);
				List<string> previousFileList = GetFilesAndSubdirectories(_previousVersionDir);
				MakeShortenFileNames(previousFileList, _previousVersionDir);
				List<string> newFileList = GetFilesAndSubdirectories(_newVersionDir);
				MakeShortenFileNames(newFileList, _newVersionDir);
				using (XmlTextWriter xmlTextWriter = new XmlTextWriter(deletedFilesFullName, null))
				{
					xmlTextWriter.Formatting = Formatting.Indented;
					xmlTextWriter.WriteStartDocument();
					xmlTextWriter.WriteStartElement("deletedFileList");
					foreach (string fileFullName in previousFileList)
					{
						// IndexOf compares ordinally and with case, so a file whose name changed
						// only in case is listed as deleted; each lookup scans the whole new list.
						if (newFileList.IndexOf(fileFullName) < 0)
						{
							xmlTextWriter.WriteElementString("file", fileFullName);
						}
					}
					xmlTextWriter.WriteEndDocument();
				}
			}
			catch (Exception exp)
			{
				throw new Exception("Error during creating obsolete files list.\n" + exp.Message, exp);
			}
		}

		/// <summary>
		/// Lists every subdirectory and file below directory, depth first. Each subdirectory
		/// appears, marked by a trailing backslash, before its contents, and a folder's files come
		/// after all its subfolders.
		/// </summary>
		private static List<string> GetFilesAndSubdirectories(string directory)
		{
			List<string> fileList = new List<string>();
			string[] dirs = Directory.GetDirectories(directory);
			foreach (string subDirectory in dirs)
			{
				fileList.Add(subDirectory + '\\');
				fileList.AddRange(GetFilesAndSubdirectories(subDirectory));
			}
			fileList.AddRange(Directory.GetFiles(directory));
			return fileList;
		}

		/// <summary>
		/// Turns full paths into relative ones in place; with directory C:\old, C:\old\a\b.txt
		/// becomes a\b.txt. Every entry must start with directory plus one separator.
		/// </summary>
		private static void MakeShortenFileNames(List<string> files, string directory)
		{
			for (int fileIndex = 0; fileIndex <= files.Count - 1; fileIndex++)
			{
				files[fileIndex] = files[fileIndex].Substring(directory.Length + 1);
			}
		}

		private void ClearPatchDir()
		{
			// Leaves the patch folder present but empty, including anything it held before this
			// run.
			if (Directory.Exists(_patchDir)) Directory.Delete(_patchDir, true);
			Directory.CreateDirectory(_patchDir);
		}

		/// <summary>
		/// Handles one package file for ApplyPatchPackage. Any file that is neither a .dp_patch nor
		/// DeletedFiles.xml, normally a .dp_new, is copied beside its target under its own suffixed
		/// name. New files therefore replace old ones only when ClearBackupFiles runs.
		/// </summary>
		private void ApplyFilePatch(FileInfo file)
		{
			try
			{
				if (_beginApplyPatchCallback != null)
					_beginApplyPatchCallback(file.FullName);
				string patchFileFullName = file.FullName;
				bool isPatch = file.Extension == PatchFileExtention;
				string destinationFullName = MakeDestinationName(patchFileFullName, isPatch);
				string backupFullName = MakeBackupName(destinationFullName);
				if (isPatch)
				{
					// The copy kept as .dp_backup is both the diff source and what
					// ResumePatchPackage restores. A read-only target is made writable first, so that
					// neither it nor its backup refuses deletion.
					File.SetAttributes(destinationFullName, File.GetAttributes(destinationFullName) & ~FileAttributes.ReadOnly);
					File.Copy(destinationFullName, backupFullName, true);
					// If the delete fails, the backup is removed again, so the folder stays as it
					// was and a later resume has nothing to restore for this file.
					try { File.Delete(destinationFullName); }
					catch { if (File.Exists(backupFullName)) File.Delete(backupFullName); throw; }
					Patch.Apply(backupFullName, patchFileFullName, destinationFullName);
				}
				else if (Path.GetFileName(patchFileFullName) == DeleteListFileName)
				{
					MarkObsoleteFilesAndDirectories(file);
				}
				else
				{
					string directory = Path.GetDirectoryName(destinationFullName);
					if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
					File.Copy(patchFileFullName, destinationFullName, true);
				}
				// The XOR is only reached while ReadOnly is set, so it clears the flag.
				if (File.Exists(destinationFullName) && (File.GetAttributes(destinationFullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					FileInfo destination = new FileInfo(destinationFullName);
					destination.Attributes ^= FileAttributes.ReadOnly;
				}
				// Both callbacks get the package file's path, not the target's; the end callback
				// runs only when the file was handled without error.
				if (_endApplyPatchCallback != null)
					_endApplyPatchCallback(file.FullName);
			}
			catch (Exception exp)
			{
				throw new Exception("Error during applling patch file '" + file.FullName + "':\n" + exp.Message, exp);
			}
		}

		private static string MakeBackupName(string destName)
		{
			return destName + DirectoryPatcher.BackupFileExtention;
		}

		private static string MakeObsoleteFileName(string destName)
		{
			return destName + DirectoryPatcher.ObsoleteFileExtention;
		}

		/// <summary>
		/// Maps a package file to its place in the previous tree. With _patchDir D:\p,
		/// D:\p\bin\a.dll.dp_patch becomes bin\a.dll under _previousVersionDir, while a .dp_new
		/// keeps its suffix.
		/// </summary>
		private string MakeDestinationName(string patchFileName, bool isPatch)
		{
			if (isPatch) patchFileName = patchFileName.Substring(0, patchFileName.Length - DirectoryPatcher.PatchFileExtention.Length);
			string shortFileName = patchFileName.Substring(_patchDir.Length + 1);
			return Path.Combine(_previousVersionDir, shortFileName);
		}

		/// <summary>
		/// Each text node of the list is one relative path. Files are renamed to .dp_obsolete
		/// rather than deleted, so ResumePatchPackage can bring them back. Directories are only
		/// recorded, and entries that resolve outside the previous tree are skipped.
		/// </summary>
		private void MarkObsoleteFilesAndDirectories(FileInfo deleteFileList)
		{
			try
			{
				using (XmlTextReader xmlTextReader = new XmlTextReader(deleteFileList.Open(FileMode.Open)))
				{
					// With no resolver, the reader fetches no external DTDs or entities referenced
					// by the list.
					xmlTextReader.XmlResolver = null;
					while (xmlTextReader.Read())
					{
						if (xmlTextReader.NodeType == XmlNodeType.Text)
						{
							string shortName = xmlTextReader.Value;
							string fullName = Path.Combine(_previousVersionDir, shortName);
							if (!IsInsidePreviousVersionDir(fullName))
								continue;
							if (File.Exists(fullName))
							{
								string obsoleteFileName = MakeObsoleteFileName(fullName);
								FileMove(fullName, obsoleteFileName);
							}
							if (Directory.Exists(fullName))
							{
								_obsoleteDirectories.Add(fullName);
							}
						}
					}
				}
			}
			catch (Exception exp)
			{
				throw new Exception("Error during marking obsolete files.\n" + exp.Message, exp);
			}
		}

		/// <summary>
		/// The appended separator keeps a sibling such as C:\old2\x from passing as inside C:\old;
		/// the comparison ignores case.
		/// </summary>
		private bool IsInsidePreviousVersionDir(string fullName)
		{
			string baseDir = Path.GetFullPath(_previousVersionDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(fullName).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Commits one applied file: backups and obsolete copies are deleted, and a .dp_new is
		/// moved over the file it replaces, or into place if none exists.
		/// </summary>
		private static void DeleteBackupAndObsoleteFiles(FileInfo file)
		{
			try
			{
				if (file.Extension == BackupFileExtention || file.Extension == ObsoleteFileExtention)
				{
					// An obsolete copy of a read-only file refuses deletion until its attributes
					// are cleared.
					file.Attributes = FileAttributes.Normal;
					file.Delete();
				}
				if (file.Extension == NewFileExtention)
				{
					FileMove(file.FullName, GetFileNameWithoutExtention(file.FullName, NewFileExtention));
				}
			}
			catch (Exception exp)
			{
				throw new Exception("Error during deleting backup files.\n" + exp.Message, exp);
			}
		}

		/// <summary>
		/// Goes from the end because the list holds parents before their subdirectories.
		/// Directory.Delete without recursion needs each folder already empty, and the earlier scan
		/// in ClearBackupFiles deleted the obsolete files inside.
		/// </summary>
		private void DeleteObsoleteDirectories()
		{
			for (int directoryIndex = _obsoleteDirectories.Count - 1; directoryIndex >= 0; directoryIndex--)
			{
				string directoryFullName = _obsoleteDirectories[directoryIndex];
				if (Directory.Exists(directoryFullName)) Directory.Delete(directoryFullName);
			}
		}

		/// <summary>
		/// Undoes one applied file: the backup moves back over the patched file, an obsolete file
		/// gets its name back, and a .dp_new is deleted since it has replaced nothing yet.
		/// </summary>
		private static void ResumeFile(FileInfo file)
		{
			try
			{
				if (file.Extension == BackupFileExtention)
				{
					FileMove(file.FullName, GetFileNameWithoutExtention(file.FullName, BackupFileExtention));
				}
				else if (file.Extension == ObsoleteFileExtention)
				{
					FileMove(file.FullName, GetFileNameWithoutExtention(file.FullName, ObsoleteFileExtention));
				}
				else if (file.Extension == NewFileExtention)
				{
					file.Delete();
				}
			}
			catch (Exception exp)
			{
				throw new Exception("Error during resuming patch package.\n" + exp.Message, exp);
			}
		}

		/// <summary>
		/// The full path of a folder without a trailing separator, so folder paths may be given
		/// with or without one.
		/// </summary>
		private static string GetFullDirectoryPath(string directory)
		{
			return new DirectoryInfo(directory).FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		private static string GetFileNameWithoutExtention(string fileName, string extention)
		{
			// Drops the last extention.Length characters, assuming the name ends with that suffix.
			return fileName.Substring(0, fileName.Length - extention.Length);
		}

		public static DirectoryPatcher Instance
		{
			get { return _instance; }
		}

		/// <summary>Creates patch package</summary>
		/// <param name="newVersionDir">Directory with new version files</param>
		/// <param name="previousVersionDir">Directory with previous version files</param>
		/// <param name="patchDir">Directory for patch package files</param>
		/// <param name="diffCallback">Create patch progress callback</param>
		public void CreatePatchPackage(string newVersionDir, string previousVersionDir, string patchDir, IDiffCallback diffCallback)
		{
			try
			{
				// Any failure below empties the whole patch folder before the exception is
				// rethrown.
				_newVersionDir = GetFullDirectoryPath(newVersionDir);
				_previousVersionDir = GetFullDirectoryPath(previousVersionDir);
				_patchDir = GetFullDirectoryPath(patchDir);
				_diffCallback = diffCallback;

				FileScanner scanner = new FileScanner();
				// The delete list is written only after every new-version file has been handled.
				scanner.Start(_newVersionDir, CreateFilePatch);
				SetFilesForDelete();
			}
			catch (Exception)
			{
				ClearPatchDir();
				throw;
			}
		}

		/// <summary>Applies patch package</summary>
		/// <param name="previousVersionDir">Directory with previous version files</param>
		/// <param name="patchDir">Directory with patch package files</param>
		public void ApplyPatchPackage(string previousVersionDir, string patchDir)
		{
			FileScanner scanner = new FileScanner();
			_previousVersionDir = GetFullDirectoryPath(previousVersionDir);
			_patchDir = GetFullDirectoryPath(patchDir);
			scanner.Start(_patchDir, ApplyFilePatch);
		}

		public void ApplyPatchPackage(string previousVersionDir, string patchDir, ApplyPatchCallback beginApplyPatchCallback, ApplyPatchCallback endApplyPatchCallback)
		{
			// These fields are never reset, so a later two-argument call still invokes the same
			// callbacks.
			_beginApplyPatchCallback = beginApplyPatchCallback;
			_endApplyPatchCallback = endApplyPatchCallback;
			ApplyPatchPackage(previousVersionDir, patchDir);
		}

		/// <summary>Clears backup files</summary>
		/// <param name="previousVersionDir">Directory with previous version files</param>
		public void ClearBackupFiles(string previousVersionDir)
		{
			FileScanner scanner = new FileScanner();
			_previousVersionDir = new DirectoryInfo(previousVersionDir).FullName;
			scanner.Start(_previousVersionDir, DeleteBackupAndObsoleteFiles);
			// Only directories recorded by an apply on this same instance are removed.
			DeleteObsoleteDirectories();
		}

		/// <summary>Resumes patch package</summary>
		/// <param name="previousVersionDir">Directory with previous version files</param>
		public void ResumePatchPackage(string previousVersionDir)
		{
			FileScanner scanner = new FileScanner();
			_previousVersionDir = new DirectoryInfo(previousVersionDir).FullName;
			// The apply removed no directories, so restoring files is enough.
			scanner.Start(_previousVersionDir, ResumeFile);
		}

		/// <summary>
		/// A new list on each read; the third entry is a whole file name, not a suffix.
		/// </summary>
		public List<string> PatchFileExtensionList
		{
			get
			{
				List<string> fileExtList = new List<string>();
				fileExtList.Add(DirectoryPatcher.PatchFileExtention);
				fileExtList.Add(DirectoryPatcher.NewFileExtention);
				fileExtList.Add(DirectoryPatcher.DeleteListFileName);
				return fileExtList;
			}
		}
	}

	public delegate void ApplyPatchCallback(string fileName);
}

using System;
using System.IO;
using System.Linq;
using PatchUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Patch packages made and applied through DirectoryPatcher.Instance, as PatchManager's app
    /// and plugin updates use them.
    /// </summary>
    public class DirectoryPatcherTests
    {
        private readonly string _root = TestHelper.NewTempDirectory();
        private readonly Random _random = new Random(7);

        private string Dir(string name)
        {
            return Path.Combine(_root, name);
        }

        private byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            _random.NextBytes(bytes);
            return bytes;
        }

        private static void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Old and new folders that differ in every way a package records; returns the package
        /// folder.
        /// </summary>
        private string CreatePackage()
        {
            var big = RandomBytes(5000);
            Write(Path.Combine(Dir("old"), "big.bin"), big);
            Write(Path.Combine(Dir("new"), "big.bin"),
                big.Take(2500).Concat(RandomBytes(10)).Concat(big.Skip(2510)).Concat(RandomBytes(800)).ToArray());
            Write(Path.Combine(Dir("old"), "small.txt"), new byte[] { 111, 108, 100 });
            Write(Path.Combine(Dir("new"), "small.txt"), new byte[] { 110, 101, 119 });
            Write(Path.Combine(Dir("old"), "same.txt"), new byte[] { 1, 2, 3 });
            Write(Path.Combine(Dir("new"), "same.txt"), new byte[] { 1, 2, 3 });
            Write(Path.Combine(Dir("new"), "added", "new.txt"), new byte[] { 4 });
            Write(Path.Combine(Dir("old"), "deleted.txt"), new byte[] { 5 });
            Write(Path.Combine(Dir("old"), "gone", "inner.txt"), new byte[] { 6 });
            Directory.CreateDirectory(Dir("package"));

            DirectoryPatcher.Instance.CreatePatchPackage(Dir("new"), Dir("old"), Dir("package"), null);
            return Dir("package");
        }

        private static string[] Snapshot(string directory)
        {
            return Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .OrderBy(path => path)
                .Select(path => path.Substring(directory.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(path)))
                .ToArray();
        }

        /// <summary>
        /// One flow, since the patcher keeps the obsolete folders of every apply in its process:
        /// a rollback must bring the old files back, and the commit of the same package must give
        /// the new folder. Folder paths may end with a separator or not.
        /// </summary>
        [Fact]
        public void ResumeRestoresTheOldFolderAndClearBackupFilesCommitsTheNewOne()
        {
            var package = CreatePackage();
            Assert.True(File.Exists(Path.Combine(package, "big.bin.dp_patch")));
            Assert.True(File.Exists(Path.Combine(package, "small.txt.dp_new")));
            Assert.False(Directory.GetFiles(package, "same.txt*").Any());
            var before = Snapshot(Dir("old"));

            DirectoryPatcher.Instance.ApplyPatchPackage(Dir("old"), package);
            DirectoryPatcher.Instance.ResumePatchPackage(Dir("old"));
            Assert.Equal(before, Snapshot(Dir("old")));

            DirectoryPatcher.Instance.ApplyPatchPackage(Dir("old") + "/", package + "/");
            DirectoryPatcher.Instance.ClearBackupFiles(Dir("old"));
            Assert.Equal(Snapshot(Dir("new")), Snapshot(Dir("old")));
            Assert.False(Directory.Exists(Path.Combine(Dir("old"), "gone")));
        }

        [Fact]
        public void CorruptBinaryPatchIsRefused()
        {
            Write(Path.Combine(Dir("old"), "big.bin"), RandomBytes(5000));
            Write(Path.Combine(Dir("package"), "big.bin.dp_patch"), RandomBytes(64));

            Assert.ThrowsAny<Exception>(() => DirectoryPatcher.Instance.ApplyPatchPackage(Dir("old"), Dir("package")));
        }

        [Fact]
        public void PatchThatCannotBeWrittenIsRefused()
        {
            Write(Path.Combine(Dir("old"), "big.bin"), RandomBytes(5000));
            Write(Path.Combine(Dir("new"), "big.bin"), RandomBytes(5000));
            Directory.CreateDirectory(Dir("package"));
            // The disk is full where the binary diff goes.
            Assert.Equal(0, TestHelper.Run("ln", "-s /dev/full \"" + Path.Combine(Dir("package"), "big.bin.dp_patch") + "\"", _root));

            Assert.ThrowsAny<Exception>(() => DirectoryPatcher.Instance.CreatePatchPackage(Dir("new") + "/", Dir("old") + "/", Dir("package") + "/", null));
        }
    }
}

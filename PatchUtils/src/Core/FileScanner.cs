/*
 * Walks a directory tree depth-first and passes each file to a handler, handling a directory's
 * files before its subdirectories. A directory is skipped, with everything under it, when its
 * lower-cased full path starts with one of the skip paths. Any file or directory whose lower-cased
 * name matches the wildcard filter is left out. Start resolves the ';'-separated skip list against
 * the root before the walk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PatchUtils.Core
{
    class FileScanner
    {
        private Regex _filterRx;
        private string[] _skipPaths;
        private string _filter;

        public FileScanner()
        {
            
        }

        public FileScanner(string filter, string skipPaths)
        {
            Filter = filter;
            SkipPaths = skipPaths;
        }

        public string Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                if (string.IsNullOrEmpty(_filter))
                {
                    _filterRx = null;
                }
                else
                {
                    // Turns a ';'-separated wildcard list into one regex; other characters match
                    // themselves. For example "*.tmp; a?.log" becomes "(.*?\.tmp|a.\.log)". The
                    // pattern is not anchored, so it matches anywhere in the name.
                    value = new Regex(@"\s*;\s*").Replace(value.Trim().ToLower(), ";");
                    value = "(" + Regex.Escape(value).Replace("\\?", ".")
                                .Replace("\\*", ".*?").Replace(";", "|") + ")";
                    _filterRx = new Regex(value, RegexOptions.Compiled);
                }
            }
        }

        /// <summary>
        /// This is only read by Start, so a change takes effect on the next walk.
        /// </summary>
        public string SkipPaths { get; set; }

        public void Start(string rootPath, ProcessFile processFileHandler)
        {
            // Without a compiled filter, this sets Filter to empty, which keeps _filterRx null and
            // lets every name through.
            if (_filterRx == null) Filter = "";
            if (SkipPaths == null) SkipPaths = "";

            _skipPaths = !string.IsNullOrEmpty(SkipPaths) ? SkipPaths.Split(';') : new string[0];

            for (var i = 0; i < _skipPaths.Length; i++)
            {
                var path = _skipPaths[i].Trim();
                // Relative entries are resolved from rootPath; for example, with root C:\data,
                // "logs" becomes c:\data\logs after GetFullPath and lower-casing.
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(rootPath, path);
                }
                _skipPaths[i] = Path.GetFullPath(path).ToLower();
            }
            ProcessDir(new DirectoryInfo(rootPath), processFileHandler);
        }

        private void ProcessDir(DirectoryInfo dir, ProcessFile processFileHandler)
        {
            var fullPath = dir.FullName.ToLower();
            if (_skipPaths.Any(fullPath.StartsWith)) return;
            foreach (var file in dir.GetFiles().Where(ExcludeBySkipFilter))
            {
                processFileHandler(file);
            }
            foreach (var subDir in dir.GetDirectories().Where(ExcludeBySkipFilter))
            {
                ProcessDir(subDir, processFileHandler);
            }
        }

        /// <summary>
        /// Returns true for entries to keep: either there is no filter, or the name does not match
        /// it.
        /// </summary>
        private bool ExcludeBySkipFilter(FileSystemInfo fsInfo)
        {
            return _filterRx == null || !_filterRx.IsMatch(fsInfo.Name.ToLower());
        }
    }
}

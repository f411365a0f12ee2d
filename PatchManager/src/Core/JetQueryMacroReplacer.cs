/*
 * Expands the #MetaDatabase# and #UserDatabase# macros in query text into templates that
 * DbUpdater.GetRemoteDbTemplate builds from the two paths. Both templates are resolved once in the
 * constructor and reused by every ReplaceMacro call.
 */
using System.Collections.Generic;
using System.Linq;

namespace PatchManager.Core
{
    public class JetQueryMacroReplacer : IJetQueryMacroReplacer
    {
        private readonly Dictionary<string, string> _replacements;

        public JetQueryMacroReplacer(string metaDbPath, string userDbPath)
        {
            var remoteMetaDb = DbUpdater.DbUpdater.GetRemoteDbTemplate(metaDbPath);
            var remoteUserDb = DbUpdater.DbUpdater.GetRemoteDbTemplate(userDbPath);
            _replacements = new Dictionary<string, string> {{"#MetaDatabase#", remoteMetaDb},{"#UserDatabase#", remoteUserDb}};
        }

        public string ReplaceMacro(string query)
        {
            // Folds over both pairs, replacing every occurrence in the running text, so a query
            // containing neither macro comes back unchanged and a null query throws.
            return _replacements.Aggregate(
                query,
                (current, replacement) => current.Replace(replacement.Key, replacement.Value));
        }
    }
}

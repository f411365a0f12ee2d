/*
 * Implements the macro replacer as a no-op that returns each query unchanged.
 */
namespace PatchManager.Core
{
    public class EmptyJetQueryMacroReplacer : IJetQueryMacroReplacer
    {
        public string ReplaceMacro(string query)
        {
            return query;
        }
    }
}

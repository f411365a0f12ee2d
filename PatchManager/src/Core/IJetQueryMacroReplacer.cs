/*
 * Contract for rewriting macros in a query string into final text.
 */
namespace PatchManager.Core
{
    public interface IJetQueryMacroReplacer
    {
        string ReplaceMacro(string query);
    }
}

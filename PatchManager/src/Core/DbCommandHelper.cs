/*
 * Extension method that builds a command on the connection and adds the parameters in the order
 * given. The caller owns the command and must dispose it; calling with no parameters passes an
 * empty array.
 */
using System.Data;

namespace PatchManager.Core
{
    internal static class DbCommandHelper
    {
        public static IDbCommand CreateCommand(this IDbConnection connection, string commandText, params IDbDataParameter[] parameters)
        {
            IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = commandText;
            foreach (IDbDataParameter parameter in parameters)
            {
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }
    }
}

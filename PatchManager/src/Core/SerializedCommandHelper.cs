/*
 * Extension methods that turn a serialized command and its parameters into a live IDbCommand
 * created by the given connection.
 */
using System.Data;
using PatchManager.Core.DbUpdater.SerializationContainers;

namespace PatchManager.Core
{
    public static class SerializedCommandHelper
    {
        public static IDbCommand GetDbCommand(this SerializedDbCommand serializedCommand, IDbConnection connection)
        {
            var result = connection.CreateCommand();
            result.CommandText = serializedCommand.CommandText;
            // Parameters are added in their stored order, which matters for providers such as OLE
            // DB that bind by position rather than by name.
            foreach (var param in serializedCommand.Params)
            {
                result.Parameters.Add(ConvertToDbParam(param, result));
            }
            return result;
        }
        
        public static IDbDataParameter ConvertToDbParam(this SerializedDbParam serializedParameter, IDbCommand command)
        {
            var result = command.CreateParameter();
            result.ParameterName = serializedParameter.Name;
            result.Value = serializedParameter.Value;
            return result;
        }
    }
}

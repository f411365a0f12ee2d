using System;

namespace PatchManager.Core.DbUpdater.SerializationContainers
{
	/// <summary>
	/// A command parameter as stored in update packages. The type and member names are part of
	/// the serialized format.
	/// </summary>
	[Serializable]
	public class SerializedDbParam
	{
		public string Name { get; set; }
		public object Value { get; set; }

		public SerializedDbParam( string name, object value )
		{
			this.Name = name;
			this.Value = value;
		}
	}
}

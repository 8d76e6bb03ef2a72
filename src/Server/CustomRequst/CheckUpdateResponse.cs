/*
 * Parses the JSON reply of an update check into its updateState, softversion and url fields
 * through one shared DataContractJsonSerializer.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SmartSearch.Plugin.Server.CustomRequst
{
	[DataContract]
	internal class CheckUpdateResponse
	{
		static readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(CheckUpdateResponse));

		[DataMember(Name = "updateState")]
		public int updateState;

		[DataMember(Name = "softversion")]
		public string softversion;

		[DataMember(Name = "url")]
		public string url;

		public static CheckUpdateResponse Deserialize(string json)
		{
			// The JSON text is encoded as UTF-8 into a stream; a null string throws from GetBytes
			// before anything is read.
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				return (CheckUpdateResponse)_serializer.ReadObject(ms);
			}
		}
	}
}

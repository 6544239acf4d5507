namespace Jalrivan.Protocol.V1.Requests
{
	public class BuildDefinitionRequest
	{
		public string Id { get; set; }
	}
}

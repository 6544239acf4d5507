namespace Jalrivan.Protocol.V1.Responses
{
	public class User
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}
}

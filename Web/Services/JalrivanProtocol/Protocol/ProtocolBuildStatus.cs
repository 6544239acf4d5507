namespace Jalrivan.Protocol.V1
{
	/// <summary>
	/// The names are those of Web.Services.Builds.BuildStatus, which the adapter parses them into by
	/// name; read from JSON without regard to case, and None when missing.
	/// </summary>
	public enum ProtocolBuildStatus
	{
		None,
		Queued,
		Running,
		Succeeded,
		PartiallySucceeded,
		Failed,
		Canceled,
	}
}

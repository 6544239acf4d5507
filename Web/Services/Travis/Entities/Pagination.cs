/*
 * Json.NET mapping of a list response's paging block.
 */
using Newtonsoft.Json;

namespace Web.Services.Travis.Entities
{
	public class Pagination
	{
		[JsonProperty("limit")]
		public int Limit { get; set; }

		[JsonProperty("offset")]
		public int Offset { get; set; }

		[JsonProperty("count")]
		public int Count { get; set; }

		[JsonProperty("is_first")]
		public bool IsFirst { get; set; }

		[JsonProperty("is_last")]
		public bool IsLast { get; set; }
	}
}

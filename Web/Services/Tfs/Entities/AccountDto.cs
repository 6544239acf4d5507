/*
 * Maps an account record from JSON through explicit keys: its Guid identifier and its name.
 */
using Newtonsoft.Json;
using System;

namespace Web.Services.Tfs.Entities
{
    public class AccountDto
    {
        [JsonProperty("accountId")]
        public Guid AccountId { get; set; }

        [JsonProperty("accountName")]
        public string AccountName { get; set; }
    }
}

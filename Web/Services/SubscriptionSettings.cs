/*
 * Persists subscription info as JSON wrapped in a ProtectedString under the SubscriptionSettings
 * key. Only SubscriptionData is serialized; the SubscriptionInfo property converts on every get
 * and set.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Newtonsoft.Json;

namespace Web.Services
{
    [SettingsKey(Key)]
    public class SubscriptionSettings : ISingleInstanceSettingsBase
    {
        public const string Key = "SubscriptionSettings";
        public ProtectedString SubscriptionData { get; set; }

        [JsonIgnore]
        public SubscriptionInfo SubscriptionInfo
        {
            get
            {
                // Missing data and JSON that fails to deserialize both read as null. Setting null
                // stores the JSON text null, which also reads back as null.
                if (SubscriptionData == null)
                {
                    return null;
                }

                try
                {
                    return JsonConvert.DeserializeObject<SubscriptionInfo>(SubscriptionData.GetValue());
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                var json = JsonConvert.SerializeObject(value);
                SubscriptionData = new ProtectedString(json);
            }
        }

        public ISettingsBase Clone() => CloneUtils.ShalowClone(this);
    }
}

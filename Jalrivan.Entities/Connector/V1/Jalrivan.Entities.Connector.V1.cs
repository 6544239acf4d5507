/*
 * Describes how to reach each external server. Each IConnectionSettings class has a fixed
 * ConnectionSettingType, an address or server type, credentials and a CredentialsType, and the
 * Credentials subclasses are password, OAuth, token and Windows integrated. Most settings classes
 * keep CredentialsType in step through their credentials setter: it comes from the assigned
 * object, or is Anonymous on null. CloneWithoutCredentials calls Clone, then clears the
 * secret-bearing members. EqualsWithoutCredentials matches by class and, where a class has one, by
 * URL or server type. The two internal Newtonsoft.Json converters read the JSON "Type" property to
 * pick the concrete class, then populate it.
 */
using System;
using Jalrivan.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
namespace Jalrivan.Entities.Connector.V1
{
   
    public class AppVeyorConnectionSettings : IConnectionSettings
    {
   
        private TokenCredentials credentials;
   
        public TokenCredentials Credentials
        {
            get => credentials;
            // Maps any non-null token to CredentialsType.Token and null to Anonymous, rather than
            // reading the type from the object.
            set
            {
                // This is a reference check, so reassigning the same object changes nothing. A
                // fresh instance holds null, so assigning null returns here and the initial
                // Anonymous stays.
                if(ReferenceEquals(credentials,value))
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = CredentialsType.Token;
            }
        }
   
        public ConnectionSettingType Type => ConnectionSettingType.AppVeyor;
   
        public IConnectionSettings CloneWithoutCredentials()
        {
            // Clears the backing field rather than the property, so the setter does not run. The
            // copy keeps whatever CredentialsType Clone gave it, for example Token, while holding
            // no token.
            var s = (AppVeyorConnectionSettings) Clone();
            s.credentials = null;
            return s;
        }
   
        /// <summary>
        /// Any two instances of this class match, because there is no URL or other identity to
        /// compare.
        /// </summary>
        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            return other is AppVeyorConnectionSettings;
        }
   
        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public CredentialsType CredentialsType { get; set; } = CredentialsType.Anonymous;
    }

    /// <summary>
    /// Has no credential members. CredentialsType is therefore fixed at Token, and
    /// CloneWithoutCredentials just returns Clone's result.
    /// </summary>
    public class JalrivanServiceConnectionSettings : IConnectionSettings
    {
        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public CredentialsType CredentialsType => CredentialsType.Token;

        public IConnectionSettings CloneWithoutCredentials()
        {
            return (IConnectionSettings) Clone();
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Any two instances of this class match.
            return other is JalrivanServiceConnectionSettings;
        }

        public ConnectionSettingType Type => ConnectionSettingType.JalrivanService;
    }

    public class CompatibleServerConnectionSettings : IConnectionSettings
    {
        /// <summary>
        /// Copies Url and Credentials through the property setters instead of a generic clone.
        /// CredentialsType is not copied; the Credentials setter rederives it only when Credentials
        /// is non-null. A null assignment meets the new instance's null field and returns early,
        /// which leaves CredentialsType at the enum's zero value.
        /// </summary>
        public ISettingsBase Clone()
        {
            return new CompatibleServerConnectionSettings()
            {
                Url = this.Url,
                Credentials = this.Credentials
                
            };
        }

        /// <summary>
        /// Has no initializer, so a new instance holds the enum's zero value until the Credentials
        /// setter assigns one.
        /// </summary>
        public CredentialsType CredentialsType { get; set; }


        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (CompatibleServerConnectionSettings) Clone();
            // Setting the field bypasses the setter, so the copy keeps the CredentialsType that
            // Clone derived.
            s.credentials = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matches only another instance of this class whose Url passes
            // StringUtils.UrlEqualsCI; credentials are ignored.
            if (other is CompatibleServerConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.Url, this.Url);
            return false;
        }

        public ConnectionSettingType Type => ConnectionSettingType.CompatibleServer;
        public string Url
        {
            get;
            set;
        }
        
        private Jalrivan.Entities.Connector.V1.Credentials credentials;
        public Jalrivan.Entities.Connector.V1.Credentials Credentials
        {
            get => credentials;
            set
            {
                if(ReferenceEquals(credentials,value))
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }

    }

    /// <summary>
    /// Newtonsoft.Json creation converter that picks the IConnectionSettings class from the JSON
    /// before filling it in. The one-argument Create throws because the class cannot be chosen
    /// without the JSON.
    /// </summary>
    internal class ConnectionSettingsConverter: CustomCreationConverter<IConnectionSettings>
    {
        public override IConnectionSettings Create(Type objectType)
        {
            throw new NotSupportedException();
        }
        public  IConnectionSettings Create(Type objectType, JObject jObject)
        {
            // Looks up "Type" ignoring case. If the property is missing, the cast yields null and
            // the check below throws InvalidCastException.
            var typeToken = jObject.Property("Type", StringComparison.OrdinalIgnoreCase);
            var typeString = (string) typeToken;
            if (string.IsNullOrEmpty(typeString))
                throw new InvalidCastException($"ConnectionSettings have invalid type property that cannot be parsed");

            // Enum.Parse matches names case-sensitively and throws ArgumentException for a name
            // outside the enum. A parsed value that has no case below throws
            // ArgumentOutOfRangeException.
            var settingType = Enum.Parse<ConnectionSettingType>(typeString);
            
            return settingType switch
            {
                ConnectionSettingType.Tfs => new TfsConnectionSettings(),
                ConnectionSettingType.AppVeyor => new AppVeyorConnectionSettings(),
                ConnectionSettingType.Jenkins => new JenkinsConnectionSettings(),
                ConnectionSettingType.Travis => new TravisConnectionSettings(),
                ConnectionSettingType.TeamCity => new TeamCityConnectionSettings(),
                ConnectionSettingType.CompatibleServer => new CompatibleServerConnectionSettings(),
                ConnectionSettingType.JalrivanService => new JalrivanServiceConnectionSettings(),
                ConnectionSettingType.Gitlab => new GitlabConnectionSettings(),
                ConnectionSettingType.Github => new GithubConnectionSettings(),
                ConnectionSettingType.Jira => new JiraConnectionSettings(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Buffers the whole object as a JObject so it can be read twice. The first read picks
            // the class, and the second, through a fresh reader, lets serializer.Populate copy the
            // properties onto the new instance.
            var jObject = JObject.Load(reader);
            var target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }
    }
    
    /// <summary>
    /// The attribute routes deserialization of any property typed as this abstract class through
    /// CredentialsConverter, which yields the subclass named by the JSON "Type" value.
    /// </summary>
    [JsonConverter(typeof(CredentialsConverter))]
    public abstract class Credentials
    {

        public abstract CredentialsType Type { get; }
        public abstract bool HasCredentials { get; }
    }
    
    internal class CredentialsConverter: CustomCreationConverter<Credentials>
    {
        public override Credentials Create(Type objectType)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Looks up "Type" with an exact-case match. When the property is missing, the string is
        /// null and Enum.Parse throws ArgumentNullException. A parsed value that has no case below
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public  Credentials Create(Type objectType, JObject jObject)
        {
            return
                Enum.Parse<CredentialsType>((string) jObject.Property("Type"))
                switch
                {
                    CredentialsType.Password => new PasswordCredentials(),
                    CredentialsType.OAuth => new OAuthCredentials(),
                    CredentialsType.WindowsIntegrated => new WindowsIntergratedCredentials(),
                    CredentialsType.Token => new TokenCredentials(),
                    _ => throw new ArgumentOutOfRangeException()
                };
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null gives null. Otherwise it uses the same two-pass read as the settings
            // converter: choose the subclass from the JObject, then populate it from a second
            // reader over that JObject.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            var target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }
    }

    /// <summary>
    /// Takes any Credentials subclass and derives CredentialsType from it. ServerUrl defaults to a
    /// fixed public API address, and EqualsWithoutCredentials ignores it.
    /// </summary>
    public class GithubConnectionSettings : IConnectionSettings
    {
        public string ServerUrl { get; set; } = "https://api.github.com";

        public CredentialsType CredentialsType { get; set; } = CredentialsType.Anonymous;

        private Credentials credentials;
        public Credentials Credentials
        {
            get => credentials;
            set
            {
                // Same reference check as the other setters: reassigning the held object, or
                // assigning null to a fresh instance, leaves CredentialsType unchanged.
                if(ReferenceEquals(credentials,value))
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }

        public ConnectionSettingType Type => ConnectionSettingType.Github;
        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (GithubConnectionSettings) Clone();
            // Clears the field without running the setter, so the copy keeps its CredentialsType.
            s.credentials = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            return other is GithubConnectionSettings;
        }

        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }
    }
    /// <summary>
    /// CredentialsType is fixed at Token whether or not Token is set.
    /// </summary>
    public class GitlabConnectionSettings : IConnectionSettings
    {
        public ConnectionSettingType Type => ConnectionSettingType.Gitlab;

        public CredentialsType CredentialsType => CredentialsType.Token;

        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (GitlabConnectionSettings) Clone();
            // Token is an auto-property, so nulling it clears the secret. LoginName, Email and
            // ServerUrl stay on the copy.
            s.Token = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matches another instance of this class when StringUtils.UrlEqualsCI accepts both
            // ServerUrl values.
            if (other is GitlabConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.ServerUrl, ServerUrl);
            return false;
        }

        public ISettingsBase Clone()
        {
           return CloneUtils.ShalowClone(this);
        }

        public TokenCredentials Token { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }

        public string ServerUrl { get; set; } = "https://gitlab.com";
    }
    public class JenkinsConnectionSettings : IConnectionSettings
    {
        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public string ServerUrl
        {
            get;
            set;
        }
        
        private PasswordCredentials credentials;
        public PasswordCredentials Credentials
        {
            get => credentials;
            set
            {
                // Uses PasswordCredentials' == operator, which compares UserName and Password by
                // value. Assigning a different but equal object therefore keeps the old instance
                // and does not recompute CredentialsType.
                if(credentials == value)
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }

        /// <summary>
        /// Has no initializer. Assigning null to a fresh instance meets the equality check above
        /// and returns, so the value stays at the enum's zero value.
        /// </summary>
        public CredentialsType CredentialsType { get; set; }

        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (JenkinsConnectionSettings) Clone();
            // Clears the field directly, so the copy keeps the CredentialsType it had.
            s.credentials = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matches another instance of this class when StringUtils.UrlEqualsCI accepts both
            // ServerUrl values.
            if (other is JenkinsConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.ServerUrl, ServerUrl);
            return false;
        }

        public ConnectionSettingType Type => ConnectionSettingType.Jenkins;
    }
    
    public class JiraConnectionSettings:IConnectionSettings
    {
        public string ServerUrl
        {
            get;
            set;
        }

        private Credentials credentials;
        public Credentials Credentials
        {
            get => credentials;
            set
            {
                // Reference check, so an equal but distinct Credentials object does replace the
                // held one and recomputes CredentialsType.
                if(ReferenceEquals(credentials,value))
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }

        public ConnectionSettingType Type => ConnectionSettingType.Jira;
        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (JiraConnectionSettings) Clone();
            s.credentials = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matching compares only ServerUrl through StringUtils.UrlEqualsCI; the credentials
            // are ignored.
            if (other is JiraConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.ServerUrl, ServerUrl);
            return false;
        }

        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public CredentialsType CredentialsType { get; set; } = CredentialsType.Anonymous;
    }
    
    public class OAuthCredentials : Credentials
    {
        public override CredentialsType Type => CredentialsType.OAuth;

        /// <summary>
        /// True only when both tokens are present, so an access token without a refresh token gives
        /// false.
        /// </summary>
        public override bool HasCredentials => AccessToken != null && RefreshToken != null;
        public Jalrivan.Entities.Common.V1.ProtectedString AccessToken { get; set; }
        public Jalrivan.Entities.Common.V1.ProtectedString RefreshToken { get; set; }
    }

    public class PasswordCredentials : Credentials
    {
        /// <summary>
        /// Leaves UserName and Password null, so HasCredentials is false until one of them is set.
        /// </summary>
        public PasswordCredentials()
        {
        }

        public PasswordCredentials(string userName, string password)
        {
            UserName = userName;
            // ProtectedString throws ArgumentNullException for a null password, so this
            // constructor requires a non-null one.
            Password = new Jalrivan.Entities.Common.V1.ProtectedString(password);
        }

        public override CredentialsType Type => CredentialsType.Password;

        /// <summary>
        /// True when a Password object exists or UserName is non-empty. A user name alone counts,
        /// and so does a password with an empty user name; only both missing gives false.
        /// </summary>
        public override bool HasCredentials => Password != null || !string.IsNullOrEmpty(UserName);

        public string UserName { get; set; }
        public Jalrivan.Entities.Common.V1.ProtectedString Password { get; set; }

        protected bool Equals(PasswordCredentials other)
        {
            // UserName is compared with ordinal string ==. Password goes through object.Equals,
            // which treats two null passwords as equal and otherwise compares the wrapped text.
            return UserName == other.UserName && Equals(Password, other.Password);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((PasswordCredentials) obj);
        }

        public override int GetHashCode()
        {
            // Combines the same two members that Equals compares, so equal credentials hash alike.
            return HashCode.Combine(UserName, Password);
        }

        public static bool operator ==(PasswordCredentials? left, PasswordCredentials? right)
        {
            // object.Equals handles nulls before calling the override, so two null operands are
            // equal.
            return Equals(left, right);
        }

        public static bool operator !=(PasswordCredentials? left, PasswordCredentials? right)
        {
            return !Equals(left, right);
        }
        
    }
    public class TeamCityConnectionSettings : IConnectionSettings
    {
        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public string ServerUrl
        {
            get;
            set;
        }
        
        /// <summary>
        /// Stored as a plain string with no default, so it is null until assigned.
        /// </summary>
        public string ApiVersion
        {
            get;
            set;
        }
  
        private PasswordCredentials credentials;
        public PasswordCredentials Credentials
        {
            get => credentials;
            set
            {
                // Value comparison through PasswordCredentials' == operator: an equal but distinct
                // object is ignored, and null on a fresh instance returns early.
                if(credentials == value)
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }

        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (TeamCityConnectionSettings) Clone();
            // Clears the field without the setter, so the copy keeps its CredentialsType.
            s.credentials = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matches another instance of this class when StringUtils.UrlEqualsCI accepts both
            // ServerUrl values.
            if (other is TeamCityConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.ServerUrl, ServerUrl);
            return false;
        }

        public ConnectionSettingType Type => ConnectionSettingType.TeamCity;
        public CredentialsType CredentialsType { get; set; } = CredentialsType.Anonymous;
    }
    
    public class TfsConnectionSettings : IConnectionSettings
    {
        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }

        public IConnectionSettings CloneWithoutCredentials()
        {
            // Besides clearing the credentials field, also drops TokenPermissions, so the copy
            // carries neither the credentials nor the permissions stored with them.
            var s = (TfsConnectionSettings) Clone();
            s.credentials = null;
            s.TokenPermissions = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Identity is the CollectionUrl, compared through StringUtils.UrlEqualsCI.
            if (other is TfsConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.CollectionUrl, CollectionUrl);
            return false;
        }

        public ConnectionSettingType Type => ConnectionSettingType.Tfs;
        public string CollectionUrl { get; set; }

        private Credentials credentials;
        public Credentials Credentials
        {
            get => credentials;
            set
            {
                // Reference check: reassigning the held object, or null onto null, skips
                // recomputing CredentialsType.
                if(ReferenceEquals(credentials,value))
                    return;
   
                credentials = value;
                if (credentials == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = credentials.Type;
            }
        }
        /// <summary>
        /// Nullable, and set independently of Credentials; the setter above does not touch it.
        /// </summary>
        public VstsTokenPermissions? TokenPermissions { get; set; }

        public CredentialsType CredentialsType { get; set; } = CredentialsType.Anonymous;
    }
    
    public class TokenCredentials : Credentials
    {
        public override CredentialsType Type => CredentialsType.Token;

        public TokenCredentials()
        {
            
        }
        
        public TokenCredentials(string token)
        {
            // Wrapping the token in ProtectedString throws ArgumentNullException for null, so this
            // constructor requires a token.
            Token = new Jalrivan.Entities.Common.V1.ProtectedString(token);
        }
        
        /// <summary>
        /// Depends only on Token being non-null; the wrapped text itself is not checked.
        /// </summary>
        public override bool HasCredentials => Token != null;
        public Jalrivan.Entities.Common.V1.ProtectedString Token { get; set; }
    }
    public class TravisConnectionSettings : IConnectionSettings
    {
        public ConnectionSettingType Type => ConnectionSettingType.Travis;

        public CredentialsType CredentialsType { get; set; }
        /// <summary>
        /// Clears both tokens: GithubToken through its auto-property and the other token through
        /// its field. The setter does not run, so CredentialsType is kept.
        /// </summary>
        public IConnectionSettings CloneWithoutCredentials()
        {
            var s = (TravisConnectionSettings) Clone();
            s.GithubToken = null;
            s.travisToken = null;
            return s;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Matches on ServerType alone; tokens and login details are ignored.
            if (other is TravisConnectionSettings s)
                return s.ServerType == this.ServerType;
            return false;
        }

        public ISettingsBase Clone()
        {
           return CloneUtils.ShalowClone(this);
        }

        public TravisServerType ServerType { get; set; }

        private TokenCredentials travisToken;
        public TokenCredentials TravisToken
        {
            get => travisToken;
            // CredentialsType follows only TravisToken, and setting GithubToken has no effect on
            // it.
            set
            {
                if(ReferenceEquals(travisToken,value))
                    return;
   
                travisToken = value;
                if (travisToken == null)
                    CredentialsType = CredentialsType.Anonymous;
                else
                    CredentialsType = travisToken.Type;
            }
        }

        /// <summary>
        /// NullValueHandling.Ignore leaves GithubToken out of serialized JSON when it is null, and
        /// skips a JSON null on reading.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TokenCredentials GithubToken { get; set; }
        
        public string LoginName { get; set; }
        public string Email { get; set; }
    }

    public class WindowsIntergratedCredentials : Credentials
    {
        public override CredentialsType Type => CredentialsType.WindowsIntegrated;

        /// <summary>
        /// Has no members to check, so HasCredentials is always true.
        /// </summary>
        public override bool HasCredentials => true;
    }
}

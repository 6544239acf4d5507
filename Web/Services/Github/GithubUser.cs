/*
 * Represents a user identified only by login name, which also serves as Id and DisplayName. The
 * constructor rejects a null login, but email may be null. Equality and the hash code use the
 * login alone, so two instances with the same login and different emails compare equal.
 * Equals(object) also requires the exact same runtime type. The == and != operators go through
 * object.Equals, which handles null on either side before calling it.
 */
using System;
using Web.Common;

namespace Web.Services.Github
{
    public class GithubUser: IUser
    {
        public GithubUser(string loginName, string email)
        {
            if (loginName == null)
            {
                throw new ArgumentNullException("loginName");
            }

            Email = email;
            LoginName = loginName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((GithubUser) obj);
        }


        public override int GetHashCode()
        {
            return LoginName == null ? 0 : LoginName.GetHashCode();
        }

        public static bool operator ==(GithubUser left, GithubUser right)
        {
            return object.Equals(left, right);
        }
        public static bool operator !=(GithubUser left, GithubUser right)
        {
            return !object.Equals(left, right);
        }

        public string Email { get;  }
        public string Id => LoginName;
        public string DisplayName => LoginName;
        public string LoginName { get; }

        protected bool Equals(GithubUser other)
        {
            return string.Equals(LoginName, other.LoginName);
        }
    }
}

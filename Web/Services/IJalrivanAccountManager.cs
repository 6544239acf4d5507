/*
 * Signs the user in by email in two calls, StartSignIn and then CompleteSignIn with a verification
 * code; also covers registration, account names, sign-out and access codes.
 */
using System.Threading.Tasks;
using Jalrivan.Entities.Messages;

namespace Web.Services
{
    public interface IJalrivanAccountManager
    {
        Task UpdateClientRegistration();

        Task StartSignIn(string email);
        Task<CompleteSignInResponse> CompleteSignIn(string verificationCode);

        Task UpdateAccount(string firstName, string lastName);

        Task SignOut();
        bool IsSignedIn { get; }
        string UserEmail { get; }
        Task<string> GetAccessCode();
    }
}

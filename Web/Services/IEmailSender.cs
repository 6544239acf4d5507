/*
 * Sends one email, given address, subject and message, asynchronously.
 */
using System.Threading.Tasks;

namespace Web.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}

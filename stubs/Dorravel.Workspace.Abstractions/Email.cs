// Stand-in for the host's library (Dorravel.Workspace.Abstractions, Providers.Email): the e-mail
// provider contract and its request, with the members the plug-in calls.
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions.Providers.Email
{
    public interface IEmailProviderPlugin
    {
        Task<APIResult> SendEmailAsync(EmailRequest request);

        APIResult AreParametersValid(EmailRequest request);
    }

    public class EmailRequest
    {
        public List<string>? Receivers { get; set; }
        public List<string>? Cc { get; set; }
        public List<string>? Bcc { get; set; }
        public string? SenderEmail { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
    }
}

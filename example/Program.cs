// The host's part: creates the context and the plug-in, calls each job and prints its result.
// Settings come from environment variables named after the setting keys, the message from the
// arguments: <receivers> <subject> <body> [cc] [bcc] [sender], lists separated by commas.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Email;
using Dorravel.Workspace.Plugin.Email.SMTP.Extensions;

namespace Dorravel.Workspace.Plugin.Email.SMTP.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var keys = HWSConfiguration.Get().Plugin().SMTPEmail();
            // Each key string is also the name of its environment variable, and an unset variable
            // becomes "", so every key is present. Values are boxed to object to fit the plug-in's
            // dictionary type, and ToDictionary throws if two keys are equal.
            var settings = new[] { keys.Host, keys.Port, keys.Security, keys.Username, keys.Password, keys.FromName, keys.FromEmail }
                .ToDictionary(key => key, key => (object)(Environment.GetEnvironmentVariable(key) ?? ""));

            var context = new ComponentContext();
            var plugin = new SMTPEmailPlugin(context);
            // The installing user is passed as null.
            Console.WriteLine($"Install: {await plugin.Install(HWSInstallationPhase.Install, context, null)}");
            Console.WriteLine($"TestConfiguration: {await plugin.TestConfiguration(settings)}");
            Console.WriteLine($"SaveConfiguration: {plugin.SaveConfiguration(settings)}");
            // Load returns nothing, so its outcome is read back from Status.
            plugin.Load();
            Console.WriteLine($"Load: {plugin.Status}");

            // Missing positional arguments leave the string fields null, while the three list
            // fields become empty lists.
            var request = new EmailRequest
            {
                Receivers = List(args, 0),
                Subject = args.ElementAtOrDefault(1),
                Body = args.ElementAtOrDefault(2),
                Cc = List(args, 3),
                Bcc = List(args, 4),
                SenderEmail = args.ElementAtOrDefault(5)
            };
            Console.WriteLine($"AreParametersValid: {plugin.AreParametersValid(request)}");
            // The send runs whatever the validation above reported, since that result is only
            // printed.
            Console.WriteLine($"SendEmailAsync: {await plugin.SendEmailAsync(request)}");
        }

        private static List<string> List(string[] args, int index)
        {
            return (args.ElementAtOrDefault(index) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}

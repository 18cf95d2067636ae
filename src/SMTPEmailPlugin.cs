/*
 * Handles email over SMTP. Load checks that seven settings are stored under GetCode() and sets
 * Status from that. SaveConfiguration writes the settings it is given into the same store.
 * TestConfiguration checks a candidate settings dictionary by sending a real test message through
 * System.Net.Mail, without reading the store. SendEmailAsync turns an EmailRequest into a MimeKit
 * message, reads the stored settings and sends it with MailKit. All of them share the config store
 * reached through _componentContext, so SendEmailAsync and Load only see values that
 * SaveConfiguration or another writer has already stored.
 */
using System;
using System.Collections.Generic;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Email;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Threading.Tasks;
using Dorravel.Workspace.Plugin.Email.SMTP.Extensions;
using System.Net;
using System.Net.Mail;

namespace Dorravel.Workspace.Plugin.Email.SMTP
{
    public class SMTPEmailPlugin : DorravelWorkspacePluginBase, IEmailProviderPlugin
    {
        /// <summary>
        /// Set once in the constructor and used by Load, SaveConfiguration and SendEmailAsync to
        /// read and write settings. TestConfiguration reads only its argument and never touches the
        /// store.
        /// </summary>
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// This string is the first argument of every GetConfig, SetConfig and SetSecret call here.
        /// Changing it points the plugin at a different set of stored settings.
        /// </summary>
        public override string GetCode() => "HWS_PLUGIN_EMAIL_SMTP";

        public override string GetProvider() => "HWS_PROVIDER_EMAIL";

        /// <summary>
        /// Blocks on each async GetConfig call, so Load runs synchronously. Each value is cast to
        /// string, and a stored value of another type would throw here, since Load has no try.
        /// </summary>
        public override void Load()
        {
            bool isValid = true;

            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Host).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Port).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Security).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Username).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Password).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().FromEmail).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;
            if (string.IsNullOrWhiteSpace((string)_componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().FromName).ConfigureAwait(false).GetAwaiter().GetResult())) isValid = false;

            // Status is loaded only when all seven values are non-blank. For example, a missing
            // FromName alone gives COMPONENT_NOT_LOADED with an empty message, even though
            // SendEmailAsync could fall back without it.
            Status = isValid
                ? SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().DorravelWorkspace().COMPONENT_NOT_LOADED.GetAPIResult("");
        }

        /// <summary>
        /// Reports the first problem found and returns instead of throwing. The outer catch passes
        /// on the bare exception message, while the inner catch adds the "SMTP connection failed"
        /// prefix.
        /// </summary>
        public override async Task<APIResult> TestConfiguration(Dictionary<string, object>? configs)
        {
            try
            {
                // A null argument becomes an empty dictionary. Every value then reads as blank, so
                // the method returns success at the next check without trying to connect.
                configs ??= new Dictionary<string, object>();
                var hostKey = HWSConfiguration.Get().Plugin().SMTPEmail().Host;
                var portKey = HWSConfiguration.Get().Plugin().SMTPEmail().Port;
                var securityKey = HWSConfiguration.Get().Plugin().SMTPEmail().Security;
                var usernameKey = HWSConfiguration.Get().Plugin().SMTPEmail().Username;
                var passwordKey = HWSConfiguration.Get().Plugin().SMTPEmail().Password;

                var host = configs.GetValueOrDefault(hostKey)?.ToString();
                var port = configs.GetValueOrDefault(portKey)?.ToString();
                var security = configs.GetValueOrDefault(securityKey)?.ToString();
                var username = configs.GetValueOrDefault(usernameKey)?.ToString();
                var password = configs.GetValueOrDefault(passwordKey)?.ToString();

                // Security is not part of this all-blank test. A dictionary holding only a
                // security value is therefore treated as empty and passes.
                if (string.IsNullOrWhiteSpace(host) && string.IsNullOrWhiteSpace(port)
                  && string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password))
                {
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                // The checks run in the order host, port, username, password. With only host and
                // username given, the result is "SMTP Port missing".
                if (string.IsNullOrWhiteSpace(host))
                    return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SMTP Host missing");

                if (string.IsNullOrWhiteSpace(port))
                    return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SMTP Port missing");

                if (string.IsNullOrWhiteSpace(username))
                    return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SMTP Username missing");

                if (string.IsNullOrWhiteSpace(password))
                    return ErrorCodes.Get().Email().EMAIL_CONFIGURATION_MISSING.GetAPIResult("SMTP Password missing");

                // Now perform connection test
                try
                {
                    // A non-numeric port throws inside this try and is reported as a connection
                    // failure. The timeout is 10000 ms, which is 10 seconds. Security is read as
                    // SendEmailAsync reads it; this client can only use STARTTLS for any option but None.
                    using var client = new System.Net.Mail.SmtpClient(host, int.Parse(port))
                    {
                        EnableSsl = Enum.TryParse(security, true, out SecureSocketOptions testSecurity) && testSecurity != SecureSocketOptions.None,
                        Credentials = new NetworkCredential(username, password),
                        Timeout = 10000
                    };

                    // The test mail goes from the username to itself, so the username must parse
                    // as an email address. If it doesn't, MailMessage throws and the inner catch
                    // reports it as a connection failure.
                    await client.SendMailAsync(new MailMessage(username, username)
                    {
                        Subject = "SMTP Test",
                        Body = "Connection Test"
                    });

                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }
                catch (Exception ex)
                {
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult($"SMTP connection failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// A null argument becomes an empty collection, which writes nothing but still returns
        /// success. Any exception thrown by the store is not caught here and reaches the caller.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
        {

            configs ??= [];

            string hostKey = HWSConfiguration.Get().Plugin().SMTPEmail().Host;
            string? hostValue = configs.GetValueOrDefault(hostKey)?.ToString();
            // A value is written only when it is non-blank, so sending a blank or missing value
            // leaves the stored value unchanged rather than clearing it.
            if (!string.IsNullOrWhiteSpace(hostValue))
            {
                _componentContext.Config.SetConfig(GetCode(), hostKey, hostValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string portKey = HWSConfiguration.Get().Plugin().SMTPEmail().Port;
            string? portValue = configs.GetValueOrDefault(portKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(portValue))
            {
                _componentContext.Config.SetConfig(GetCode(), portKey, portValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string securityKey = HWSConfiguration.Get().Plugin().SMTPEmail().Security;
            string? securityValue = configs.GetValueOrDefault(securityKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(securityValue))
            {
                _componentContext.Config.SetConfig(GetCode(), securityKey, securityValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string usernameKey = HWSConfiguration.Get().Plugin().SMTPEmail().Username;
            string? usernameValue = configs.GetValueOrDefault(usernameKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(usernameValue))
            {
                _componentContext.Config.SetConfig(GetCode(), usernameKey, usernameValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string passwordKey = HWSConfiguration.Get().Plugin().SMTPEmail().Password;
            string? passwordValue = configs.GetValueOrDefault(passwordKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(passwordValue))
            {
                // Of the seven settings, only the password goes through SetSecret; the other six
                // use SetConfig.
                _componentContext.Config.SetSecret(GetCode(), passwordKey, passwordValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string fromEmailKey = HWSConfiguration.Get().Plugin().SMTPEmail().FromEmail;
            string? fromEmailValue = configs.GetValueOrDefault(fromEmailKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(fromEmailValue))
            {
                _componentContext.Config.SetConfig(GetCode(), fromEmailKey, fromEmailValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            string fromNameKey = HWSConfiguration.Get().Plugin().SMTPEmail().FromName;
            string? fromNameValue = configs.GetValueOrDefault(fromNameKey)?.ToString();
            if (!string.IsNullOrWhiteSpace(fromNameValue))
            {
                _componentContext.Config.SetConfig(GetCode(), fromNameKey, fromNameValue).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }


        /// <summary>
        /// Returns COMPONENT_INSTALLED for every phase. It neither reads componentContext or user
        /// nor writes any settings.
        /// </summary>
        public override async Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
        {
            try
            {
                return SuccessCodes.Get().DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public SMTPEmailPlugin(IComponentContext componentContext)
        {
            // A null context fails construction at once with InvalidOperationException, so every
            // other method can use the field without checking it.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in SMTPEmailPlugin");
        }

        /// <summary>
        /// Builds the whole message first and reads the settings only afterwards. A request with no
        /// receivers therefore returns MUST_PROVIDE_RECEIVER_EMAIL without touching the store or
        /// the network.
        /// </summary>
        public async Task<APIResult> SendEmailAsync(EmailRequest request)
        {
            try
            {
                if (request.Receivers == null || request.Receivers.Count == 0)
                {
                    return ErrorCodes.Get().Email().MUST_PROVIDE_RECEIVER_EMAIL.GetAPIResult("");
                }

                MimeMessage message = new MimeMessage();
                if (request.Receivers.Count > 0)
                {
                    request.Receivers.ForEach(email =>
                    {
                        // Each receiver is converted with ToString and parsed. An invalid address
                        // throws a MimeKit ParseException, which the generic catch turns into
                        // GENERIC carrying the parse message.
                        message.To.Add(MimeKit.MailboxAddress.Parse(email.ToString()));
                    });
                }

                if (request.Cc != null && request.Cc.Count > 0)
                {
                    request.Cc.ForEach(cc =>
                    {
                        message.Cc.Add(MimeKit.MailboxAddress.Parse(cc.ToString()));
                    });
                }

                if (request.Bcc != null && request.Bcc.Count > 0)
                {
                    request.Bcc.ForEach(bcc =>
                    {
                        message.Bcc.Add(MimeKit.MailboxAddress.Parse(bcc.ToString()));
                    });
                }

                if (!string.IsNullOrWhiteSpace(request.SenderEmail))
                {
                    // The sender address is also used as its display name. When the sender is
                    // given, the configured FromEmail and FromName are ignored.
                    message.From.Add(new MailboxAddress(request.SenderEmail, request.SenderEmail));
                }

                if (!string.IsNullOrWhiteSpace(request.Subject))
                {
                    message.Subject = request.Subject;
                }

                if (!string.IsNullOrWhiteSpace(request.Body))
                {
                    // The body is always marked as HTML. A blank body leaves the message with no
                    // body part at all.
                    message.Body = new TextPart(MimeKit.Text.TextFormat.Html) { Text = request.Body };
                }


                string smtpHost = (string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Host).ConfigureAwait(false);
                // A missing port becomes "0", which parses to 0. A non-numeric port throws
                // FormatException, which ends up as GENERIC.
                int smtpPort = int.Parse((string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Port).ConfigureAwait(false) ?? "0");
                // The return value of TryParse is ignored. An unrecognised value leaves
                // smtpSecurity at the enum default, None, so the connection is made without TLS.
                // Matching ignores case, so "starttls" parses as StartTls.
                Enum.TryParse((string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Security).ConfigureAwait(false) ?? "None", true, out SecureSocketOptions smtpSecurity);
                string smtpUsername = (string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Username).ConfigureAwait(false);
                string smtpPassword = (string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().Password).ConfigureAwait(false);
                string smtpFromEmail = (string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().FromEmail).ConfigureAwait(false);
                string smtpFromName = (string)await _componentContext.Config.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().SMTPEmail().FromName).ConfigureAwait(false);

                if (message.From.Count == 0)
                {
                    // When FromName is null, the display name falls back to the part of FromEmail
                    // before "@", so "name@domain" gives "name". A null FromEmail makes Split
                    // throw, and that error is returned as GENERIC.
                    message.From.Add(new MailboxAddress(smtpFromName ?? smtpFromEmail.Split("@")[0], smtpFromEmail));
                }

                // The using block disposes the client even when Connect, Authenticate or SendAsync
                // throws. Those exceptions then reach the catches below.
                using (var smtp = new MailKit.Net.Smtp.SmtpClient())
                {
                    // The steps must run in this order: connect with the chosen security, then
                    // authenticate, then send. Disconnect(true) then sends QUIT before the client
                    // is disposed.
                    smtp.Connect(smtpHost, smtpPort, smtpSecurity);
                    smtp.Authenticate(smtpUsername, smtpPassword);
                    await smtp.SendAsync(message);
                    smtp.Disconnect(true);
                    return SuccessCodes.Get().Email().EMAIL_SENT_SUCCESSFULLY.GetAPIResult();
                }
            }
            catch (DorravelWorkspaceException ex)
            {
                return ex.GetAPIResult();
            }
            catch (System.Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }

        }

        /// <summary>
        /// Returns PARAMETERS_ARE_VALID for every request without reading it. Receiver checks
        /// happen only in SendEmailAsync.
        /// </summary>
        public APIResult AreParametersValid(EmailRequest request)
        {
            return SuccessCodes.Get().Email().PARAMETERS_ARE_VALID.GetAPIResult();
        }
    }
}

/*
 * Runs the SMTP email plug-in against the loopback sink, joined as the host would join them. The
 * constructor picks a free port, starts a sink that accepts one account, builds the plug-in over a
 * fresh ComponentContext, and fills a settings dictionary with all seven keys. Some tests hand
 * those settings straight to TestConfiguration. Others first store them with SaveConfiguration,
 * because SendEmailAsync and Load work from the values kept in the context's config store under
 * the plug-in code. Each test checks the APIResult it gets back, and the sink's Messages list
 * shows whether anything reached the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Email;
using Dorravel.Workspace.Plugin.Email.SMTP.Extensions;
using SmtpSink;
using Xunit;

namespace Dorravel.Workspace.Plugin.Email.SMTP.Tests
{
    /// <summary>
    /// Each test joins the parts as the host does: a component context, the plug-in, and the SMTP
    /// sink on a free loopback port.
    /// </summary>
    public class SMTPEmailPluginTests : IDisposable
    {
        /// <summary>
        /// The sink is started with this token, and Dispose cancels it. xUnit builds a new instance
        /// for every test, so each test gets its own sink, port and context.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly ComponentContext _context = new();
        private readonly SMTPEmailPlugin _plugin;
        private readonly Sink _sink;
        /// <summary>
        /// The key names come from the configuration object rather than from literals.
        /// IdentifiesItselfAndItsSettingKeys checks that each one is the plug-in code plus a
        /// suffix, for example HWS_PLUGIN_EMAIL_SMTP_HOST.
        /// </summary>
        private readonly SMTPEmailPluginHWSConfiguration _keys = HWSConfiguration.Get().Plugin().SMTPEmail();
        private readonly Dictionary<string, object> _settings;

        public SMTPEmailPluginTests()
        {
            // Binding to port 0 makes the OS choose a free loopback port. The listener is stopped
            // at once so the sink can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _sink = Sink.Start(port, "user@example.com", "secret", _stop.Token);
            _plugin = new SMTPEmailPlugin(_context);
            // The username and password match the only account the sink accepts. Every value, the
            // port included, is stored as a string.
            _settings = new Dictionary<string, object>
            {
                [_keys.Host] = "127.0.0.1",
                [_keys.Port] = port.ToString(),
                [_keys.Security] = "None",
                [_keys.Username] = "user@example.com",
                [_keys.Password] = "secret",
                [_keys.FromName] = "Workspace",
                [_keys.FromEmail] = "noreply@example.com"
            };
        }

        public void Dispose() => _stop.Cancel();

        /// <summary>
        /// Reads a setting back from the context's config store under the plug-in's code. Result
        /// blocks until the lookup finishes.
        /// </summary>
        private object? Stored(string key) => _context.Config.GetConfig(_plugin.GetCode(), key).Result;

        private static EmailRequest Request(params string[] receivers) => new EmailRequest { Receivers = receivers.ToList(), Subject = "Hello", Body = "<p>Hi</p>" };

        [Fact]
        public void IdentifiesItselfAndItsSettingKeys()
        {
            Assert.Equal("HWS_PLUGIN_EMAIL_SMTP", _plugin.GetCode());
            Assert.Equal("HWS_PROVIDER_EMAIL", _plugin.GetProvider());
            Assert.Equal(
                new[] { "HOST", "PORT", "SECURITY", "USERNAME", "PASSWORD", "FROM_NAME", "FROM_EMAIL" }.Select(name => "HWS_PLUGIN_EMAIL_SMTP_" + name),
                new[] { _keys.Host, _keys.Port, _keys.Security, _keys.Username, _keys.Password, _keys.FromName, _keys.FromEmail });
        }

        [Fact]
        public async Task InstallSucceeds()
        {
            // Installing with a null third argument is expected to give COMPONENT_INSTALLED with
            // an empty message.
            Assert.Equal(new APIResult(true, "COMPONENT_INSTALLED", ""), await _plugin.Install(HWSInstallationPhase.Install, _context, null));
        }

        [Theory]
        [InlineData("None")]
        [InlineData("true")]
        public async Task TestConfigurationSendsATestMailToTheUsername(string security)
        {
            // The sink offers no TLS, so the test expects both "None" and "true" to connect. In
            // the failure tests, "StartTls" does not connect.
            _settings[_keys.Security] = security;
            Assert.Equal(new APIResult(true, "CONFIGURATION_VALIDATION_SUCCESS", ""), await _plugin.TestConfiguration(_settings));
            // The test mail is expected to go from the configured username to that same address,
            // with the subject "SMTP Test".
            var received = Assert.Single(_sink.Messages);
            Assert.Equal("user@example.com", received.Sender);
            Assert.Equal(new[] { "user@example.com" }, received.Recipients);
            Assert.Equal("SMTP Test", received.Message.Subject);
        }

        [Fact]
        public async Task TestConfigurationWithAllFourBlankSucceedsWithoutContact()
        {
            // Null settings leave host, port, username and password all blank. The plug-in treats
            // that as success and never contacts the server.
            Assert.True((await _plugin.TestConfiguration(null)).Success);
            Assert.Empty(_sink.Messages);
        }

        [Theory]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_HOST", "SMTP Host missing")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_PORT", "SMTP Port missing")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_USERNAME", "SMTP Username missing")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_PASSWORD", "SMTP Password missing")]
        public async Task TestConfigurationNamesTheBlankSetting(string key, string message)
        {
            // A single space counts as blank. The expected message names the one setting that is
            // missing, for example "SMTP Port missing".
            _settings[key] = " ";
            Assert.Equal(new APIResult(false, "EMAIL_CONFIGURATION_MISSING", message), await _plugin.TestConfiguration(_settings));
        }

        [Theory]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_PASSWORD", "wrong")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_SECURITY", "StartTls")]
        public async Task TestConfigurationReportsAFailedConnection(string key, string value)
        {
            // A wrong password makes the sink refuse AUTH, and StartTls fails because the sink has
            // no TLS. Both are expected as INVALID_CONFIGURATION with the "SMTP connection failed:
            // " prefix, and no message is kept.
            _settings[key] = value;
            var result = await _plugin.TestConfiguration(_settings);
            Assert.Equal("INVALID_CONFIGURATION", result.Code);
            Assert.StartsWith("SMTP connection failed: ", result.Message);
            Assert.Empty(_sink.Messages);
        }

        [Fact]
        public void SaveConfigurationStoresEachSettingUnderThePluginCode()
        {
            Assert.Equal(new APIResult(true, "CONFIGURATION_SET_SUCCESSFULLY", ""), _plugin.SaveConfiguration(_settings));
            // Each stored value must equal what was passed in, for example the port as the string
            // form of the number.
            Assert.All(_settings, setting => Assert.Equal(setting.Value, Stored(setting.Key)));
        }

        [Fact]
        public void SaveConfigurationKeepsStoredValuesForBlankOrAbsentSettings()
        {
            _plugin.SaveConfiguration(_settings);
            _plugin.SaveConfiguration(new Dictionary<string, object> { [_keys.Host] = "", [_keys.Username] = "other@example.com" });
            Assert.Equal("127.0.0.1", Stored(_keys.Host));
            Assert.Equal("secret", Stored(_keys.Password));
            Assert.Equal("other@example.com", Stored(_keys.Username));
        }

        [Fact]
        public void LoadNeedsAllSevenSettings()
        {
            // With FROM_NAME never stored, Load is expected to set Status to COMPONENT_NOT_LOADED.
            _settings.Remove(_keys.FromName);
            _plugin.SaveConfiguration(_settings);
            _plugin.Load();
            Assert.Equal("COMPONENT_NOT_LOADED", _plugin.Status?.Code);

            // Saving only the missing key adds it to the six already stored, so the second Load
            // finds all seven and reports COMPONENT_LOADED.
            _plugin.SaveConfiguration(new Dictionary<string, object> { [_keys.FromName] = "Workspace" });
            _plugin.Load();
            Assert.Equal(new APIResult(true, "COMPONENT_LOADED", ""), _plugin.Status);
        }

        [Fact]
        public async Task SendEmailAsyncSendsToCcAndBccFromTheRequestSender()
        {
            _plugin.SaveConfiguration(_settings);
            var request = Request("a@example.com", "b@example.com");
            request.Cc = new List<string> { "c@example.com" };
            request.Bcc = new List<string> { "d@example.com" };
            request.SenderEmail = "sender@example.com";

            Assert.Equal(new APIResult(true, "EMAIL_SENT_SUCCESSFULLY", ""), await _plugin.SendEmailAsync(request));
            var received = Assert.Single(_sink.Messages);
            Assert.Equal("sender@example.com", received.Sender);
            // The envelope recipients are To, then Cc, then Bcc, in that order. Bcc appears only
            // here and never in the message headers, which the check on Message.Bcc confirms.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, received.Recipients);
            // When SenderEmail is given without a name, the address is expected to serve as the
            // display name as well.
            Assert.Equal("\"sender@example.com\" <sender@example.com>", received.Message.From.ToString());
            Assert.Equal("a@example.com, b@example.com", received.Message.To.ToString());
            Assert.Equal("c@example.com", received.Message.Cc.ToString());
            Assert.Empty(received.Message.Bcc);
            Assert.Equal("Hello", received.Message.Subject);
            Assert.Equal("<p>Hi</p>", received.Message.HtmlBody);
        }

        [Fact]
        public async Task SendEmailAsyncWithoutSenderUsesTheStoredFromNameAndEmail()
        {
            _plugin.SaveConfiguration(_settings);
            Assert.True((await _plugin.SendEmailAsync(Request("a@example.com"))).Success);
            // With no SenderEmail in the request, the From header is built from the stored
            // FROM_NAME and FROM_EMAIL.
            Assert.Equal("\"Workspace\" <noreply@example.com>", Assert.Single(_sink.Messages).Message.From.ToString());
        }

        [Fact]
        public async Task SendEmailAsyncNeedsAReceiver()
        {
            // An empty receiver list is expected to give MUST_PROVIDE_RECEIVER_EMAIL with an empty
            // message.
            Assert.Equal(new APIResult(false, "MUST_PROVIDE_RECEIVER_EMAIL", ""), await _plugin.SendEmailAsync(Request()));
        }

        [Theory]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_PASSWORD", "wrong", "a@example.com")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_SECURITY", "StartTls", "a@example.com")]
        [InlineData("HWS_PLUGIN_EMAIL_SMTP_SECURITY", "None", "not an address")]
        public async Task SendEmailAsyncFailureIsGenericAndSendsNothing(string key, string value, string receiver)
        {
            // In the third case the settings are valid, but one malformed receiver beside a valid
            // one is expected to fail the whole send as GENERIC, with nothing received.
            _settings[key] = value;
            _plugin.SaveConfiguration(_settings);
            Assert.Equal("GENERIC", (await _plugin.SendEmailAsync(Request("a@example.com", receiver))).Code);
            Assert.Empty(_sink.Messages);
        }

        [Fact]
        public void AreParametersValidSucceeds()
        {
            // A request with one receiver and a subject and body is expected to give
            // PARAMETERS_ARE_VALID with an empty message.
            Assert.Equal(new APIResult(true, "PARAMETERS_ARE_VALID", ""), _plugin.AreParametersValid(Request("a@example.com")));
        }
    }
}

/*
 * Holds the key names for SMTP email settings and reaches them through an extension method on
 * PluginHWSConfiguration.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Plugin.Email.SMTP.Extensions
{
    public class SMTPEmailPluginHWSConfiguration
    {
        /// <summary>
        /// Each field holds a setting's key name, not its value, and can be reassigned on one
        /// instance without touching others.
        /// </summary>
        public string Host = "HWS_PLUGIN_EMAIL_SMTP_HOST";
        public string Port = "HWS_PLUGIN_EMAIL_SMTP_PORT";
        public string Security = "HWS_PLUGIN_EMAIL_SMTP_SECURITY";
        public string Username = "HWS_PLUGIN_EMAIL_SMTP_USERNAME";
        public string Password = "HWS_PLUGIN_EMAIL_SMTP_PASSWORD";
        public string FromName = "HWS_PLUGIN_EMAIL_SMTP_FROM_NAME";
        public string FromEmail = "HWS_PLUGIN_EMAIL_SMTP_FROM_EMAIL";
    }

    public static class SMTPEmailPluginHWSConfigurationExtension
    {
        public static SMTPEmailPluginHWSConfiguration SMTPEmail(
            this PluginHWSConfiguration configuration)
        {
            // The configuration argument is unused, so each call returns a fresh instance with the
            // default key names.
            return new SMTPEmailPluginHWSConfiguration();
        }
    }
}

// Stand-in for the host's library (Dorravel.Workspace.Abstractions, Core): the plug-in base class,
// the component context with its config service, the configuration roots and the host's exception,
// with the members the plug-in calls. The host hands the context in; values live in memory only.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorravel.Workspace.Abstractions.Core
{
    public enum HWSInstallationPhase
    {
        Install
    }

    public abstract class DorravelWorkspacePluginBase
    {
        public APIResult? Status { get; protected set; }

        public abstract string GetCode();

        public abstract string GetProvider();

        public abstract void Load();

        public abstract Task<APIResult> TestConfiguration(Dictionary<string, object>? configs);

        public abstract APIResult SaveConfiguration(Dictionary<string, object>? configs);

        public abstract Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user);
    }

    public interface IComponentContext
    {
        ConfigService Config { get; }
    }

    public class ComponentContext : IComponentContext
    {
        public ConfigService Config { get; } = new ConfigService();
    }

    /// <summary>
    /// The host's config service: values kept in memory per plug-in code and key. A secret is kept
    /// beside the other values and read back through GetConfig.
    /// </summary>
    public class ConfigService
    {
        private readonly Dictionary<(string Code, string Key), object> _values = new();

        public Task<object?> GetConfig(string code, string key)
        {
            return Task.FromResult(_values.GetValueOrDefault((code, key)));
        }

        public Task SetConfig(string code, string key, object value)
        {
            _values[(code, key)] = value;
            return Task.CompletedTask;
        }

        public Task SetSecret(string code, string key, string value)
        {
            return SetConfig(code, key, value);
        }
    }

    public class HWSConfiguration
    {
        public static HWSConfiguration Get() => new HWSConfiguration();

        public PluginHWSConfiguration Plugin() => new PluginHWSConfiguration();
    }

    public class PluginHWSConfiguration
    {
    }

    public class DorravelWorkspaceException : Exception
    {
        private readonly ResultCode _code;

        public DorravelWorkspaceException(ResultCode code, string message) : base(message)
        {
            _code = code;
        }

        public APIResult GetAPIResult() => _code.GetAPIResult(Message);
    }
}

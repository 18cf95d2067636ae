// Stand-in for the host's library (Dorravel.Workspace.Abstractions, Core): result codes and the
// APIResult they give, with only the groups and codes the plug-in names.
namespace Dorravel.Workspace.Abstractions.Core
{
    /// <summary>
    /// What a call answers: success or failure, the code's name and a message.
    /// </summary>
    public record APIResult(bool Success, string Code, string Message);

    public class ResultCode
    {
        private readonly bool _success;
        private readonly string _name;

        public ResultCode(bool success, string name)
        {
            _success = success;
            _name = name;
        }

        public APIResult GetAPIResult(string message = "") => new APIResult(_success, _name, message);
    }

    public class SuccessCodes
    {
        public static SuccessCodes Get() => new SuccessCodes();

        public DorravelWorkspaceSuccessCodes DorravelWorkspace() => new DorravelWorkspaceSuccessCodes();

        public CoreSuccessCodes Core() => new CoreSuccessCodes();

        public EmailSuccessCodes Email() => new EmailSuccessCodes();
    }

    public class DorravelWorkspaceSuccessCodes
    {
        public readonly ResultCode COMPONENT_INSTALLED = new ResultCode(true, nameof(COMPONENT_INSTALLED));
        public readonly ResultCode COMPONENT_LOADED = new ResultCode(true, nameof(COMPONENT_LOADED));
    }

    public class CoreSuccessCodes
    {
        public readonly ResultCode CONFIGURATION_VALIDATION_SUCCESS = new ResultCode(true, nameof(CONFIGURATION_VALIDATION_SUCCESS));
        public readonly ResultCode CONFIGURATION_SET_SUCCESSFULLY = new ResultCode(true, nameof(CONFIGURATION_SET_SUCCESSFULLY));
    }

    public class EmailSuccessCodes
    {
        public readonly ResultCode EMAIL_SENT_SUCCESSFULLY = new ResultCode(true, nameof(EMAIL_SENT_SUCCESSFULLY));
        public readonly ResultCode PARAMETERS_ARE_VALID = new ResultCode(true, nameof(PARAMETERS_ARE_VALID));
    }

    public class ErrorCodes
    {
        public static ErrorCodes Get() => new ErrorCodes();

        public DorravelWorkspaceErrorCodes DorravelWorkspace() => new DorravelWorkspaceErrorCodes();

        public CoreErrorCodes Core() => new CoreErrorCodes();

        public EmailErrorCodes Email() => new EmailErrorCodes();

        public GenericErrorCodes Generic() => new GenericErrorCodes();
    }

    public class DorravelWorkspaceErrorCodes
    {
        public readonly ResultCode COMPONENT_NOT_LOADED = new ResultCode(false, nameof(COMPONENT_NOT_LOADED));
    }

    public class CoreErrorCodes
    {
        public readonly ResultCode INVALID_CONFIGURATION = new ResultCode(false, nameof(INVALID_CONFIGURATION));
    }

    public class EmailErrorCodes
    {
        public readonly ResultCode EMAIL_CONFIGURATION_MISSING = new ResultCode(false, nameof(EMAIL_CONFIGURATION_MISSING));
        public readonly ResultCode MUST_PROVIDE_RECEIVER_EMAIL = new ResultCode(false, nameof(MUST_PROVIDE_RECEIVER_EMAIL));
    }

    public class GenericErrorCodes
    {
        public readonly ResultCode GENERIC = new ResultCode(false, nameof(GENERIC));
    }
}

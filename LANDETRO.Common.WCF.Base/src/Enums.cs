namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// What a client inspector sends: the method header alone, or the user's identity too.
    /// </summary>
    public enum Authentication
    {
        Guest,
        SendUserIdentity
    }

    /// <summary>
    /// Known authentication methods, as bit flags so that several can be combined.
    /// </summary>
    public enum AuthenticationMethod
    {
        Forms = 1,
        LANDETROWindows = 2,
        OTP = 4
    }

    /// <summary>
    /// Known authorization methods, keyed as the authentication methods are.
    /// </summary>
    public enum AuthorizationMethod
    {
        Forms = 1,
        LANDETROWindows = 2,
        OTP = 4
    }

    /// <summary>
    /// Why an identity failed; FailureReason carries the name.
    /// </summary>
    public enum ErrorType
    {
        Unknown,
        IdentityExpired,
        AccountNameIncorrect
    }

    /// <summary>
    /// Transport of an endpoint.
    /// </summary>
    public enum WCFProtocol
    {
        NetTcp,
        Http
    }

    /// <summary>
    /// A failure that an identity carries.
    /// </summary>
    public interface IError
    {
        string FailureReason { get; }
    }
}

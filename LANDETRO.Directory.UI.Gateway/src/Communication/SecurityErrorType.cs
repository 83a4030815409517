/*
 * Declares a nine-member enum with default numbering, so Unknown is zero and is also the value of
 * any unset field of this type.
 */
namespace LANDETRO.Directory.UI.Gateway.Communication
{
    public enum SecurityErrorType
    {
        Unknown,
        UserPasswordMustBeChanged,
        UserLockedOut,
        PasswordNotComplexEnough,
        PasswordHistConflict,
        FailedToResetPassword,
        PasswordTooRecent,
        PasswordInHistory,
        CommonlyUsedPasswords
    }
}

/*
 * Declares an eight-member enum whose values take their default numbers, zero through seven, by
 * position.
 */
namespace LANDETRO.Directory.UI.Gateway
{
    public enum AuthResult
    {
        Authenticated,
        Invalid,
        PasswordHistConflict,
        PasswordNotComplexEnough,
        UserPasswordMustBeChanged,
        UserLockedOut,
        PasswordTooRecent,
        Error
    }
}

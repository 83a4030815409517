namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// Errors of the directory service; the number of each is its event log id.
    /// </summary>
    public enum LANDETRODirectoryError
    {
        GeneralFailure,
        ADSettingsIsCorrupt,
        DSUserFoundNotAdmin,
        DSSaltUserNotFound,
        DSIdentityExpired,
        DSPasswordChanged,
        UserIsDisabled,
        ExpiredPassword,
        BadUserNameAndOrPassword,
        UserPasswordMustBeChanged,
        UserAccountNotActivated,
        UserAccountLocked,
        FailedToResetPassword,
        UserPasswordHistoryConflict,
        UserPasswordTooRecent,
        ObjectAlreadyExists,
        AccessDenied
    }

    /// <summary>
    /// Why a new password is refused; the name is the fault's message.
    /// </summary>
    public enum PasswordValidation
    {
        Valid,
        TooShort,
        TooWeak,
        RequiresUpper,
        RequiresLower
    }
}

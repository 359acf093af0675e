/*
 * Login outcomes numbered 0 to 9; an unset value reads as PassControlToLabWebPortal, not Success.
 */
namespace CysaFen
{
    public enum LoginResult
    {
        PassControlToLabWebPortal,
        Success,
        InvalidPassword,
        UserExpired,
        NeedToChangePassword,
        UserNotFound,
        UserIsNotActive,
        AccountLocked,
        VerificationFailed,
        Required2fa
    }
}

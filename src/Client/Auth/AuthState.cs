/*
 * Lists the client's sign-in and registration states, from Idle through the waiting and working
 * stages to Authenticated or Failed.
 */
namespace VelteDor.Client.Auth
{
    public enum AuthState
    {
        Idle,
        CheckingUsername,
        WaitingForLogin,
        WaitingForRegister,
        WaitingForVerificationCode,
        LoggingIn,
        Registering,
        ConfirmingRegistration,
        Refreshing,          // background refresh in progress
        Authenticated,
        Failed
    }
}

/*
 * Drives the login screen through the Game helper, from the username check to the mode select
 * panel. Game.FreshLogin opens a clean screen for each test, and Game.NextStart opens it again as
 * a new start would, keeping remembered sessions. ExistingAccount creates a confirmed account
 * directly on the server with the shared password, so sign-in tests skip the registration UI.
 * Register, by contrast, goes through the username and register panels. Results are read from
 * screen text and from server state such as Accounts.Find and the VerificationCodes dictionary,
 * which is read under its lock.
 */
using System;
using UnityEngine;
using VelteDor.Client.Auth;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The login screen as the start opens it: username check, sign-in, registration with the
    /// emailed code, quick login from a remembered session and the language bar, against the
    /// sign-in stand-in.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// Eight characters, the shortest length the register form accepts.
        /// </summary>
        private const string Password = "secret12";

        /// <summary>
        /// The letter p plus 12 hex characters of a new Guid gives 13 characters. Each test gets an
        /// unused name that passes the 3-character minimum.
        /// </summary>
        private static string NewName() => "p" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>An account made on the server, as an earlier registration would have left it.</summary>
        private static string ExistingAccount()
        {
            string name = NewName();
            // BeginRegistration returns null when it accepts and hands out the code; confirming
            // with that code creates the account.
            Assert.Null(Game.Server.Accounts.BeginRegistration(name, name + "@example.com", Password, out string code));
            Assert.NotNull(Game.Server.Accounts.ConfirmRegistration(name + "@example.com", code, out _));
            return name;
        }

        private static void EnterUsername(string name)
        {
            // Continue sends the username check that picks the register or login panel.
            Game.Do("type UsernameInput " + name, "click ContinueButton");
        }

        /// <summary>Opens the register panel for a new name and sends the form.</summary>
        private static string Register(string password, string confirm)
        {
            string name = NewName();
            EnterUsername(name);
            Game.Shown("RegisterPanel");
            // The confirm field is typed separately so a test can give a different value from the
            // password.
            Game.Do("type EmailInput " + name + "@example.com", "type NewPasswordInput " + password,
                "type ConfirmPasswordInput " + confirm, "click RegisterButton");
            return name;
        }

        [Fact]
        public void CheckUsername_NewNameOpensRegister_KnownNameOpensLogin()
        {
            Game.FreshLogin();
            EnterUsername(NewName());
            Game.Shown("RegisterPanel");

            // A second fresh login starts again from the username panel.
            Game.FreshLogin();
            string known = ExistingAccount();
            EnterUsername(known);
            Game.Shown("LoginPanel");
            // The login panel greets the known name.
            Assert.Equal("Welcome back, " + known, Game.Text("LoginUsernameLabel"));
        }

        [Fact]
        public void ShortUsername_ShowsErrorAndSendsNothing()
        {
            Game.FreshLogin();
            EnterUsername("ab");
            // The short wait shows that the error persists and no request is sent in that time.
            Game.Do("wait 0.2");
            Assert.Equal("Username must be at least 3 characters", Game.Text("UsernameError"));
            Assert.NotNull(Game.Active("UsernamePanel"));
            // The client-side check rejects the 2-character name before any request, so
            // AuthManager stays Idle.
            Assert.Equal(AuthState.Idle, UnityEngine.Object.FindAnyObjectByType<AuthManager>().CurrentState);
        }

        [Fact]
        public void Login_RightPasswordOpensModeSelect()
        {
            Game.FreshLogin();
            EnterUsername(ExistingAccount());
            Game.Shown("LoginPanel");
            Game.Do("type PasswordInput " + Password, "click LoginButton");
            Game.Shown("ModeSelectPanel");
        }

        [Fact]
        public void Login_WrongPassword_ShowsFailure()
        {
            Game.FreshLogin();
            EnterUsername(ExistingAccount());
            Game.Shown("LoginPanel");
            Game.Do("type PasswordInput wrongpass", "click LoginButton");
            Assert.True(Game.WaitFor(() => Game.Shows("Invalid username or password")), "no failure shown");
            Assert.Null(Game.Active("ModeSelectPanel"));
            // A failed login saves no session in slot 0.
            Assert.Null(TokenStorage.GetSavedSession(0));
        }

        [Fact]
        public void Register_PrintedCodeSignsIn()
        {
            Game.FreshLogin();
            string name = Register(Password, Password);
            Game.Shown("VerificationModal");
            string code = null;
            // Polls, under the dictionary's lock, until the server has stored a code for this
            // address.
            Assert.True(Game.WaitFor(() => { lock (Game.Server.VerificationCodes) return Game.Server.VerificationCodes.TryGetValue(name + "@example.com", out code); }));

            // Six typed characters send the code on their own.
            Game.Do("type VerificationCodeInput " + code);
            Game.Shown("ModeSelectPanel");
            // The account exists only once the code has been confirmed.
            Assert.NotNull(Game.Server.Accounts.Find(name));
        }

        [Fact]
        public void Register_ShortOrMismatchedPassword_ShowsErrorAndSendsNothing()
        {
            Game.FreshLogin();
            string name = Register("short", "short");
            // The 5-character password fails the length check first.
            Assert.Equal("Password must be at least 8 characters", Game.Text("RegisterError"));

            // Typing into a filled field replaces its text: 8 characters against 5.
            Game.Do("type NewPasswordInput secret12", "click RegisterButton");
            // With 8 characters the length check passes, and the mismatch with the 5-character
            // confirmation is reported.
            Assert.Equal("Passwords do not match", Game.Text("RegisterError"));
            Assert.Null(Game.Active("VerificationModal"));
            // Neither failure reached the server, since no code was stored for the address.
            lock (Game.Server.VerificationCodes) Assert.False(Game.Server.VerificationCodes.ContainsKey(name + "@example.com"));
        }

        [Fact]
        public void Register_WrongCode_ShowsFailureAndKeepsTheModal()
        {
            Game.FreshLogin();
            string name = Register(Password, Password);
            Game.Shown("VerificationModal");
            string code = null;
            Assert.True(Game.WaitFor(() => { lock (Game.Server.VerificationCodes) return Game.Server.VerificationCodes.TryGetValue(name + "@example.com", out code); }));

            // Picks a six-digit code that is sure to differ from the real one.
            string wrong = code == "000000" ? "111111" : "000000";
            Game.Do("type VerificationCodeInput " + wrong);
            Assert.True(Game.WaitFor(() => Game.Text("VerificationError") == "The verification code is not correct."), "no failure shown");
            Assert.NotNull(Game.Active("VerificationModal"));
            // A wrong code creates no account.
            Assert.Null(Game.Server.Accounts.Find(name));
        }

        [Fact]
        public void QuickLogin_RememberedSessionSignsInWithOneClickAndCanBeRemoved()
        {
            Game.FreshLogin();
            string name = ExistingAccount();
            EnterUsername(name);
            Game.Shown("LoginPanel");
            Game.Do("type PasswordInput " + Password, "click LoginButton");
            Game.Shown("ModeSelectPanel");

            Game.NextStart();
            Assert.Equal(name, Game.Text("QuickLoginCard0/Text"));
            // The refresh token saved with the session before the quick login.
            string spentRefreshToken = TokenStorage.GetSavedSession(0).RefreshToken;
            Game.Do("click QuickLoginCard0");
            Game.Shown("ModeSelectPanel");
            // The quick login spends the saved refresh token and leaves a different one in
            // TokenStorage.
            Assert.NotEqual(spentRefreshToken, TokenStorage.RefreshToken);

            Game.NextStart();
            Game.Do("click RemoveSession0");
            Assert.Null(Game.Active("QuickLoginCard0"));
            Game.NextStart();
            // Removal deletes the saved session, so the card stays gone on the following start
            // too.
            Assert.Null(Game.Active("QuickLoginCard0"));
        }

        [Fact]
        public void LanguageBar_SwitchesTheScreenToSpanishAndBack()
        {
            Game.FreshLogin();
            // Waits for the English text before switching, so the change to Spanish is observable.
            Assert.True(Game.WaitFor(() => Game.Text("ContinueButton/Text") == "Continue"));
            Game.Do("click LangES");
            Assert.True(Game.WaitFor(() => Game.Text("ContinueButton/Text") == "Continuar"), "ES did not switch");
            Assert.Equal("Acceso de piloto", Game.Text("UsernamePanel/Title"));
            Assert.Equal("Pilotos guardados", Game.Text("SavedPilotsLabel"));

            Game.Do("click LangEN");
            Assert.True(Game.WaitFor(() => Game.Text("ContinueButton/Text") == "Continue"), "EN did not switch back");
            Assert.Equal("Pilot Login", Game.Text("UsernamePanel/Title"));
        }
    }
}

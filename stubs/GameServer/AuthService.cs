// Stand-in for the game's servers: the sign-in service (auth packets on its own WebSocket).
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>Answers CheckUsername, Register, RegisterConfirm, Login and Refresh.</summary>
    public sealed class AuthService
    {
        private readonly Accounts _accounts;

        public AuthService(Accounts accounts)
        {
            _accounts = accounts;
        }

        public void OnPacket(Peer peer, byte[] data)
        {
            if (!PacketCodec.TryDecode(data, out var id, out var msg))
            {
                Log.Warn("Auth", $"Undecodable packet ({data.Length} bytes)");
                return;
            }

            switch (msg)
            {
                case CheckUsernameRequest r:
                {
                    string name = (r.Username ?? "").Trim();
                    bool exists = _accounts.Exists(name);
                    bool valid = Accounts.IsValidUsername(name, out var reason);
                    peer.Send(Wire.Encode(NetMsgId.CheckUsernameResponse, new CheckUsernameResponse
                    {
                        Exists = exists,
                        CanRegister = !exists && valid,
                        Message = exists ? "Welcome back, " + name : valid ? "Username is available" : reason
                    }));
                    Log.Info("Auth", $"CheckUsername '{name}': exists={exists} valid={valid}");
                    break;
                }
                case RegisterRequest r:
                {
                    string error = _accounts.BeginRegistration((r.Username ?? "").Trim(), (r.Email ?? "").Trim(), r.Password, out var code);
                    if (error != null)
                    {
                        Fail(peer, "RegistrationRejected", error);
                        break;
                    }
                    Log.Always("Auth", $"Verification code for {r.Email.Trim()} ({r.Username.Trim()}): {code}");
                    Fail(peer, "PendingVerification", $"We sent a verification code to {r.Email.Trim()}. Enter it to finish creating your account.");
                    break;
                }
                case RegisterConfirmRequest r:
                {
                    var acc = _accounts.ConfirmRegistration(r.Email, r.Code, out var error);
                    if (acc == null)
                    {
                        Fail(peer, "InvalidVerificationCode", error);
                        break;
                    }
                    Log.Info("Auth", $"Account created: {acc.Username} ({acc.Id}) role={acc.Role}");
                    Succeed(peer, acc);
                    break;
                }
                case LoginRequest r:
                {
                    var acc = _accounts.CheckPassword((r.Username ?? "").Trim(), r.Password, out var error);
                    if (acc == null)
                    {
                        Fail(peer, "InvalidCredentials", error);
                        break;
                    }
                    Log.Info("Auth", $"Login: {acc.Username} ({acc.Id}) role={acc.Role}");
                    Succeed(peer, acc);
                    break;
                }
                case RefreshRequest r:
                {
                    var acc = _accounts.Redeem(r.RefreshToken);
                    if (acc == null)
                    {
                        Fail(peer, "InvalidRefreshToken", "Session expired or revoked");
                        break;
                    }
                    var (access, refresh) = _accounts.IssueTokens(acc);
                    peer.Send(Wire.Encode(NetMsgId.RefreshSuccess, new RefreshSuccess { AccessToken = access, RefreshToken = refresh, ExpiresInSeconds = Accounts.AccessTokenSeconds }));
                    Log.Info("Auth", $"Refresh: {acc.Username}");
                    break;
                }
                default:
                    Log.Info("Auth", $"Ignoring {id} on the sign-in socket");
                    break;
            }
        }

        private void Succeed(Peer peer, Account acc)
        {
            var (access, refresh) = _accounts.IssueTokens(acc);
            peer.Send(Wire.Encode(NetMsgId.AuthSuccess, new AuthSuccess { AccountId = acc.Id, AccessToken = access, RefreshToken = refresh, ExpiresInSeconds = Accounts.AccessTokenSeconds }));
        }

        private static void Fail(Peer peer, string code, string message)
        {
            peer.Send(Wire.Encode(NetMsgId.AuthFailure, new AuthFailure { ReasonCode = code, Message = message ?? string.Empty }));
        }
    }
}

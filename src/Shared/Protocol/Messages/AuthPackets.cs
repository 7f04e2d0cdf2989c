/*
 * Declares the request and reply bodies for login, registration with code confirmation, username
 * checks and token refresh. Each class is keyed by integer, so its properties travel as a
 * positional array, and Key numbers rather than property names must match on both ends. String
 * properties start as empty strings, except CheckUsernameResponse.Message, which is declared
 * nullable and left unset.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class AuthSuccess
    {
        [Key(0)]
        public Guid AccountId { get; set; }
        
        [Key(1)]
        public string AccessToken { get; set; } = string.Empty;
        
        [Key(2)]
        public string RefreshToken { get; set; } = string.Empty;
        
        /// <summary>
        /// Holds a length of time in whole seconds, not a moment; a value of 3600 stands for one
        /// hour.
        /// </summary>
        [Key(3)]
        public int ExpiresInSeconds { get; set; }
    }

    [MessagePackObject]
    public class AuthFailure
    {
        [Key(0)]
        public string ReasonCode { get; set; } = string.Empty;
        
        [Key(1)]
        public string Message { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RefreshSuccess
    {
        [Key(0)]
        public string AccessToken { get; set; } = string.Empty;
        
        [Key(1)]
        public string RefreshToken { get; set; } = string.Empty;

        [Key(2)]
        public int ExpiresInSeconds { get; set; }
    }

    [MessagePackObject]
    public class CheckUsernameRequest
    {
        [Key(0)]
        public string Username { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class CheckUsernameResponse
    {
        [Key(0)]
        public bool Exists { get; set; }
        
        /// <summary>
        /// Exists and CanRegister are independent flags, so a reply can mark a name as not taken
        /// and still not registrable.
        /// </summary>
        [Key(1)]
        public bool CanRegister { get; set; }
        
        [Key(2)]
        public string? Message { get; set; }
    }

    [MessagePackObject]
    public class LoginRequest
    {
        [Key(0)]
        public string Username { get; set; } = string.Empty;
        
        [Key(1)]
        public string Password { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RefreshRequest
    {
        [Key(0)]
        public string RefreshToken { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RegisterConfirmRequest
    {
        [Key(0)]
        public string Email { get; set; } = string.Empty;
        
        [Key(1)]
        public string Code { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class RegisterRequest
    {
        [Key(0)]
        public string Username { get; set; } = string.Empty;
        
        [Key(1)]
        public string Email { get; set; } = string.Empty;
        
        [Key(2)]
        public string Password { get; set; } = string.Empty;
    }
}

using System;
using System.Text;
using UnityEngine;
using VelteDor.Shared.Protocol;

namespace VelteDor.Client.Auth
{
    /// <summary>Reads the numeric role claim from an auth JWT. Default: User1 (normal player).</summary>
    public static class JwtRoleParser
    {
        /// <summary>Returns the role encoded in the JWT payload, or User1 if it cannot be determined.</summary>
        public static UserRole ParseRole(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken)) return UserRole.User1;

            try
            {
                string[] parts = accessToken.Split('.');
                if (parts.Length < 2) return UserRole.User1;

                // Base-64url → base-64 (add padding as needed)
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores padding; a 22-character segment (22 % 4 = 2) gains "==". Length % 4 ==
                // 1 is left for FromBase64String to reject.
                switch (b64.Length % 4)
                {
                    case 2: b64 += "=="; break;
                    case 3: b64 += "=";  break;
                }

                byte[] data = Convert.FromBase64String(b64);
                string json = Encoding.UTF8.GetString(data);
                var payload = JsonUtility.FromJson<JwtPayload>(json);

                // The role is read as a string and must parse as an integer; any other value falls
                // back to User1.
                if (payload != null && int.TryParse(payload.role, out int roleInt))
                    return (UserRole)roleInt;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[JwtRoleParser] Failed to read role claim: {e.Message}");
            }

            return UserRole.User1;
        }

        // Anonymous classes cannot be used with JsonUtility, so define explicit payload type.
        [Serializable]
        private class JwtPayload
        {
            public string role;
        }
    }

}

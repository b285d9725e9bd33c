/*
 * Reply of GetToken; the tests read AccessToken back as data.accessToken inside the reply
 * envelope.
 */
using System;

namespace VelraTro.Model
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; }

        /// <summary>
        /// Lifetime in seconds.
        /// </summary>
        public long ExpiresIn { get; set; }

        public DateTime Issued { get; set; }

        public DateTime Expires { get; set; }

        public string RefreshToken { get; set; }
    }
}

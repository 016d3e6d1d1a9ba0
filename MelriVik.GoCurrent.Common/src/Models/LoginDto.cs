/*
 * Carries a token, the user it belongs to and when the token expires.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class LoginDto
    {
        public string Token { get; set; }
        public UserDto User { get; set; }

        public DateTimeOffset TokenExpires { get; set; }
    }
}

/*
 * Decodes a JWT once at construction and answers expiry questions from its ValidTo time, compared
 * in local time. Validity here means only that the expiry still lies ahead.
 */
using System;
using System.IdentityModel.Tokens.Jwt;

namespace Cytenia.SDK.Models
{
    internal class Token
    {
        JwtSecurityToken decodedToken;

        JwtSecurityTokenHandler jwtHandler = new JwtSecurityTokenHandler();

        public Token(string token)
        {
            Value = token;
            decodedToken = jwtHandler.ReadJwtToken(token);
        }

        public string Value { get; set; }

        public bool IsValid => DateTime.Now < decodedToken.ValidTo.ToLocalTime();
       
        public TimeSpan RemainingExpirationTime
        {
            get
            {
                // Negative once the token has expired.
                return decodedToken.ValidTo.ToLocalTime().Subtract(DateTime.Now);
            }
        }        
    }
}

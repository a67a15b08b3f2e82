/*
 * Carries a newly obtained access token and the name of the code that produced it.
 */
using System;

namespace Cytenia.SDK.Token
{
    internal class TokenReceivedEventArgs : EventArgs
    {
        public string Token { get; set; }
        internal string Source { get; set; }
        public TokenReceivedEventArgs(string token) => Token = token;
    }
}

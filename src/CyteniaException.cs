/*
 * Signals a validation failure whose message is shown to the user as is.
 */
using System;

namespace Cytenia.SDK
{
    internal class CyteniaException : Exception
    {
        internal CyteniaException(string message) : base(message) { }
    }
}

/*
 * Exception for a failed file verification that carries the VerifyAuthenticode result alongside
 * the message, so handlers can branch on the result; both constructors store it, and one also
 * wraps an inner exception.
 */
using System;

namespace Data.Standard.Models
{
    public class SeldavexFileVerificationException : System.Exception
    {
        public VerifyAuthenticode.VerifyAuthenticodeResult Result { get; set; }

        public SeldavexFileVerificationException(VerifyAuthenticode.VerifyAuthenticodeResult result, string message) : base(message)
        {
            this.Result = result;
        }

        public SeldavexFileVerificationException(VerifyAuthenticode.VerifyAuthenticodeResult result, string message, Exception innerException) : base(message, innerException)
        {
            this.Result = result;
        }
    }
}

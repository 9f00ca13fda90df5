using System;

namespace SolviTia.Core
{
    /// <summary>
    /// The config fetched at sign-in does not belong to the login that signed in.
    /// </summary>
    public sealed class SignInAccountValidationException : Exception
    {
        public SignInAccountValidationException(SignInRejectKind kind)
            : base(kind.ToString())
        {
            Kind = kind;
        }

        public SignInRejectKind Kind { get; }
    }
}

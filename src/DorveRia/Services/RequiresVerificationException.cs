using System;

namespace DorveRia.Services
{
    /// <summary>
    /// Custom exception for email verification requirement
    /// </summary>
    public class RequiresVerificationException : Exception
    {
        /// <summary>
        /// Fixed message; it carries no detail about which account needs verification.
        /// </summary>
        public RequiresVerificationException() : base("Email verification required")
        {
        }
    }
}

namespace DorveRia.Services
{
    /// <summary>
    /// Data classes for Google OAuth login result
    /// </summary>
    public class GoogleAuthResult
    {
        /// <summary>
        /// Public fields with no validation; any of them may be left at its default value.
        /// </summary>
        public bool pending;
        public string token;
        public int credits;
        public string email;
    }
}

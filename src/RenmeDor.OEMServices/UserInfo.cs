using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Settings of the signed-in user for a mobile client.
    /// </summary>
    public class UserInfo : BaseState
    {
        public UserInfo()
        {
        }

        public UserInfo(Exception e)
            : base(e)
        {
        }

        /// <summary>
        /// The site's mobile setting (SiteConfig.Mob).
        /// </summary>
        public bool Mob { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Stored language id.
        /// </summary>
        public int Language { get; set; }

        public int NumberFormat { get; set; }

        public bool CanSendMessage { get; set; }
    }
}

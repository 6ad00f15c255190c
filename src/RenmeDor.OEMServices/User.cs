/*
 * Carries a user profile between the service and its callers: identity, e-mail, display
 * preferences, home page, messaging permission, company and default report. The eleven-argument
 * constructor copies each argument into the matching property. The other constructors leave these
 * at their defaults and set only BaseState.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A user profile.
    /// </summary>
    public class User : BaseState
    {
        public User()
        {
        }

        public User(bool success)
            : base(success)
        {
        }

        public User(Exception e)
            : base(e)
        {
        }

        public User(int id, string name, string eMailAddress, SystemLanguages preferredLanguage, RowsPerPage rowsPerPage,
            DefaultHomePages defaultHomePage, bool allowSendMessage, int numberFormat, int companyId, int defaultReportId,
            bool switchTopBanner)
        {
            Id = id;
            Name = name;
            EMailAddress = eMailAddress;
            // The enum member order is the stored language id, so English is 0 and German is 5;
            // reordering SystemLanguages changes what is saved.
            PreferredLanguage = preferredLanguage;
            RowsPerPage = rowsPerPage;
            DefaultHomePage = defaultHomePage;
            AllowSendMessage = allowSendMessage;
            NumberFormat = numberFormat;
            CompanyId = companyId;
            DefaultReportId = defaultReportId;
            SwitchTopBanner = switchTopBanner;
        }

        public int Id { get; set; }

        /// <summary>
        /// The user name.
        /// </summary>
        public string Name { get; set; }

        public string EMailAddress { get; set; }

        public SystemLanguages PreferredLanguage { get; set; }

        /// <summary>
        /// One of Fifteen, Thirty or Fifty, whose underlying values are 0, 1 and 2 rather than the
        /// row counts.
        /// </summary>
        public RowsPerPage RowsPerPage { get; set; }

        public DefaultHomePages DefaultHomePage { get; set; }

        public bool AllowSendMessage { get; set; }

        public int NumberFormat { get; set; }

        public int CompanyId { get; set; }

        public int DefaultReportId { get; set; }

        public bool SwitchTopBanner { get; set; }
    }
}

/*
 * Serves as a base user control for editor forms, pairing a host EditorForm, set by the caller,
 * with cache lookups for the user session and global cache, and virtual load and save hooks.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    public class EditorUserControl : UserControl
    {
        private EditorForm _hostForm;

        public EditorForm HostForm
        {
            get { return _hostForm; }
            set { _hostForm = value; }
        }

        /// <summary>
        /// Uses the same cache lookup as the page classes and returns null when no session is
        /// cached for this user.
        /// </summary>
        public UserSession CurrentSession
        {
            get
            {
                string userSessionId = Global.GetUserSessionId(this.Page.User, Request);
                Object obj = Cache[userSessionId];
                if (obj != null)
                    return (UserSession)obj;
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the cache or its global entry is missing.
        /// </summary>
        public GlobalCache GOC
        {
            get
            {
                if (Cache == null)
                    return null;
                Object obj = Cache[GlobalCache.Key];
                if (obj != null)
                    return (GlobalCache)obj;
                else
                    return null;
            }
        }

        public virtual void LoadProperties()
        {
        }

        public virtual void SaveProperties()
        {
        }
    }
}

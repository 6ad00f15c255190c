using System.Web.UI;

namespace RenmeDor
{
    /// <summary>
    /// The base of user controls hosted by a dialog page (DialogPageV2).
    /// </summary>
    public class BaseUserControlV2 : UserControl
    {
        public DialogPageV2 HostForm { get; set; }

        /// <summary>
        /// Takes the hosting dialog; controls override it to fill themselves from what it edits.
        /// </summary>
        public virtual void LoadProperties(DialogPageV2 hostForm)
        {
            HostForm = hostForm;
        }
    }
}

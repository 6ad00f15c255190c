/*
 * Marks a service state object as failed and copies an exception's message, source and stack trace
 * into it. A null exception still sets Success to false and leaves the other fields as they were.
 * Only one level of inner exception is appended, in parentheses.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using RenmeDor.OEMServices;

namespace RenmeDor.Mobile
{
    ///<summary>
    ///服务接口返回类状态切换帮助类
    ///</summary>
    public class BaseStateHelper
    {
        public static void InitStateObject(BaseState state, Exception e)
        {
            state.Success = false;
            if (e != null)
            {
                state.Message = e.Message;
				state.Source = e.Source;
                state.StackTrace = e.StackTrace;
                if (e.InnerException != null)
                {
                    state.Message += "(" + e.InnerException.Message + ")";
                    state.StackTrace += "(" + e.InnerException.StackTrace + ")";
                }
            }
        }
    }
}

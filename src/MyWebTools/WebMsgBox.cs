using System;
using System.Web;
using System.Web.UI;

namespace MyWebTools
{
    public class WebMsgBox
    {
        /// <summary>Shows the text in an alert when the current page loads.</summary>
        public static void Show(string parMsg)
        {
            Page objPage = (Page)HttpContext.Current.Handler;
            objPage.ClientScript.RegisterStartupScript(typeof(WebMsgBox), Guid.NewGuid().ToString(),
                "alert('" + HttpUtility.JavaScriptStringEncode(parMsg) + "');", true);
        }
    }
}

/*
 * Writes a stylesheet as the response: a fixed block of CSS rules, with the body background, the
 * body text color and the .ClientToolBar background chosen by the UseClassicInterface app setting.
 * In the non-classic case, the referring page's path also decides the body text color. The setting
 * is read once per handler instance and then cached.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using RenmeDor;
using RenmeDor.Common;
using RenmeDor.Security;
using RenmeDor.DataLayer;
using RenmeDor.Schema;
using RenmeDor.Resource;
using RenmeDor.UIFramework;
using AnalyzerMobile.Web;
using RenmeDor.Essential;

public class DynamicDefaultCSS : BaseHandler
{
    /// <summary>
    /// Kept as an object so that null can mean "not read yet"; after the first read it holds the
    /// boxed bool.
    /// </summary>
    private object _useOldInterface;
    private bool UseOldInterface
    {
        get
        {
            if (_useOldInterface == null)
            {
                _useOldInterface = AppKeyReader.GetBool("UseClassicInterface");
            }
            return (bool)_useOldInterface;
        }
    }

    public override void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/css";

        // The body rule is opened here and deliberately left unclosed, so the background and color
        // declarations written by the branch below land inside it; the next write closes it.
        Response.Write(@"
@import url('./2018.css');

body
{
	scrollbar-base-color: lightgrey;
	scrollbar-face-color: lightgrey;
	scrollbar-3dlight-color: silver;
	scrollbar-darkshadow-color: silver;
	scrollbar-shadow-color: lightgrey;
	scrollbar-highlight-color: lightgrey;
	scrollbar-track-color: #eef3ff;");

        if (UseOldInterface)
        {
            Response.Write("background-color: #eef3ff;");
        }
        else
        {
            Response.Write("background-color: White;");

            // UrlReferrer is null when the browser sends no Referer header, and the null check
            // keeps LocalPath from being read on null. A referrer path such as
            // /app/dialogs/edit.aspx contains "dialogs" and gets gray body text.
            if (Request.UrlReferrer != null && Request.UrlReferrer.LocalPath.Contains("dialogs"))
            {
                Response.Write("color: #666666;");
            }
        }

        Response.Write(@"
	font-family: Tahoma;
	font-size: 8pt;	
	overflow: auto;
}

html, body, div{
  -webkit-touch-callout: none;
  -webkit-user-select: none;
  -khtml-user-select: none;
  -moz-user-select: none;
  -ms-user-select: none;
  user-select: none;
  cursor: default;
}

input
{
	font-family: Tahoma;
	font-size: 8pt;		
}

textarea
{
	font-family: Tahoma;
	font-size: 8pt;		
}

select
{
	font-family: Tahoma;
	font-size: 8pt;			
}

table
{
	font-family: Tahoma;
	font-size: 8pt;	
}

.DlgMask
{
	background-color: LightSteelBlue;
}

.DlgXBar
{
	background-color: #ffffe0;
}

.DlgXBarX
{
	color: Gray;
	font-weight: bold;
}

.LiteDataGridHeader
{
    background-color: #eee !important;
    color: dimgray !important;
}
                    
.LiteDataGridItem
{
	background-color: #fff;
}

.LiteDataGridAlternativeItem
{
	background-color: #fff;
}

.LiteDataGridSelectedItem
{
    background-color: #f7f7f7; 
    color:#005CB0;
}

.EditorCaption
{
    font-weight:bold ;
    font-size:larger ;
    color:#444444 ;
    margin-left:10px ;
}
/*k120604*/
.tabMainDiv
{
    height:auto!important;
}");

        // The toolbar color follows the same setting as the body background, chosen after the
        // fixed rules have been written.
        if (UseOldInterface)
        {
            Response.Write(".ClientToolBar{background-color: #ebebeb;}");
        }
        else
        {
            Response.Write(".ClientToolBar{background-color: White;}");
        }
    }
}

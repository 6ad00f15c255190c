// Stand-in for the class that the ASP.NET compiler generates from
// ~/dashboard/dialogs/report/ExportOptionCtrl.ascx (ASP.dashboard_dialogs_report_exportoptionctrl_ascx):
// the user preferences page names it, and a precompiled build does not have it. The control's
// markup inherits it (under another class name, ExportOptionCtrl, so that the two do not clash).

namespace ASP
{
    public class dashboard_dialogs_report_exportoptionctrl_ascx : RenmeDor.ExportOptionCtrl
    {
    }
}

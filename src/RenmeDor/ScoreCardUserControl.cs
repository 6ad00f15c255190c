/*
 * Declares a scorecard user control that takes all its behaviour from CubeUserControl and adds
 * nothing.
 */
using RenmeDor.Common;
using System.Web.UI;
using System.Web;
using RenmeDor.UIFramework;
using RenmeDor.UniversalData.Common;
using System.Data.OleDb;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.Adapter;
using RenmeDor.DataLayer;
using RenmeDor.UniversalData.AnalysisServices;

namespace RenmeDor {
    public class ScorecardUserControl : CubeUserControl {
    }
}

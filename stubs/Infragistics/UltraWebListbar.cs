// Stands in for the Infragistics web list bar assembly: the mobile AJAX handler names its namespace and uses none of its types.
namespace Infragistics.WebUI.UltraWebListbar { }

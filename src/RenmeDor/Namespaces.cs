// Namespaces that the code's using directives name and that hold none of the types it uses.
namespace RenmeDor.Template { }
namespace RenmeDor.UIControls { }
namespace RenmeDor.UniversalData { }
namespace RenmeDor.UniversalData.AnalysisServices { }
namespace RenmeDor.UniversalData.StdInterface { }
namespace RenmeDor.DSModel { }
namespace RenmeDor.ObjectModel { }
namespace RenmeDor.DataLayer.Services { }
namespace RenmeDor.Common { }
namespace RenmeDor.Schema { }
namespace RenmeDor.Resource { }
namespace RenmeDor.UIFramework { }
namespace RenmeDor.Globalization { }
namespace AnalyzerMobile.Web { }
namespace HandltSharedResource { }

// Namespaces of the control library that the code's using directives name and that hold none of the
// types it uses.
namespace UIControls.WebListbar { }
namespace UIControls.WebTree { }

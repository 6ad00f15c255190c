// Stand-in for the class that the ASP.NET compiler generates from Global.asax (ASP.global_asax):
// code-behind files name it, and a precompiled build does not have it.

namespace ASP
{
    public class global_asax : RenmeDor.Global
    {
    }
}

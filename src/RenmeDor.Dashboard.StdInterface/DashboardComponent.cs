using System;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A part of a dashboard (table, chart, scorecard …).
    /// </summary>
    public class DashboardComponent
    {
        public Guid Id = Guid.NewGuid();
        public string Name = string.Empty;
        public string Caption = string.Empty;
        public int log_renderTime;
        public int log_queryTime;
        public int log_cellCount;

        public virtual void Refresh()
        {
            throw new NotImplementedException();
        }

        public virtual void ReloadObjectNames()
        {
            throw new NotImplementedException();
        }

        public virtual void ConsumeRequest(string command, string parameters)
        {
            throw new NotImplementedException();
        }
    }
}

using System;
using System.Collections;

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
        public double Zoom = -1;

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

        /// <summary>
        /// Replaces the cube source oldSource by newSource.
        /// </summary>
        public virtual void SetSources(ComponentDataSource oldSource, ComponentDataSource newSource)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The cube sources (ComponentDataSource) the component reads.
        /// </summary>
        public virtual ArrayList GetSources()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Calls a public method of the component by name.
        /// </summary>
        public object Invoke(string methodName, object[] parameters)
        {
            throw new NotImplementedException();
        }

        public virtual void AdjustToZoomedSize()
        {
            throw new NotImplementedException();
        }

        public virtual string GetOverridenOutput()
        {
            throw new NotImplementedException();
        }

        public virtual string Render()
        {
            throw new NotImplementedException();
        }
    }
}

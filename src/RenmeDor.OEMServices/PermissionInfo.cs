using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A user's permissions on a catalog object, or a filter of them; as a filter, Any means "not checked".
    /// </summary>
    public class PermissionInfo : BaseState
    {
        public PermissionInfo()
        {
            Read = RenmeDor.DataLayer.PermissionState.Any;
            Write = RenmeDor.DataLayer.PermissionState.Any;
            Execute = RenmeDor.DataLayer.PermissionState.Any;
            Export = RenmeDor.DataLayer.PermissionState.Any;
        }

        public PermissionInfo(Exception e)
            : base(e)
        {
        }

        public RenmeDor.DataLayer.PermissionState Read { get; set; }

        public RenmeDor.DataLayer.PermissionState Write { get; set; }

        public RenmeDor.DataLayer.PermissionState Execute { get; set; }

        public RenmeDor.DataLayer.PermissionState Export { get; set; }
    }
}

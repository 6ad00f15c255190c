using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// A user's effective rights on one catalog object.
    /// </summary>
    public struct Permission
    {
        public static readonly Permission Empty = new Permission();

        public PermissionState Read;
        public PermissionState Execute;
        public PermissionState Export;
        public PermissionState Write;
        public PermissionState Write2;
        public PermissionState Delete;
    }
}

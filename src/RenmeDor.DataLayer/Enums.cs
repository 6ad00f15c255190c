namespace RenmeDor.DataLayer
{
    /// <summary>
    /// Who an object policy names.
    /// </summary>
    public enum SecurityMemberType { User = 0, Group = 1, Role = 2 }

    /// <summary>
    /// What a role member is: a user profile or another role.
    /// </summary>
    public enum RoleMemberType { User = 0, Group = 1, Role = 2 }

    /// <summary>
    /// The state of one right: granted (Yes) or denied (No); a filter that asks for neither says Any.
    /// </summary>
    public enum PermissionState { Any = 0, No = 1, Yes = 2 }

    public enum SortOrder { Ascending, Descending }

    public enum UserHomePage { Dashboard = 0, Tree = 1, Table = 2, QuickNews = 3, CustomHomePage = 4 }

    public enum CertificationType { Windows = 0, Basic = 1, CustomAssertion = 2 }

    public enum LogActions { Login, Open, Create, Modify, Delete, Execute, Copy, Send, ExportToExcel, Export, Import, LoadFromBookmark, DeleteBookmark, UpdateToBookmark }
}

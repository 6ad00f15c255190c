/*
 * Describes a security role as a transferable object: id, name, description, preferred language
 * and company. The bool and Exception constructors set only BaseState's success flag or error
 * instead of role data.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A security role.
    /// </summary>
    public class Role : BaseState
    {
        /// <summary>
        /// Built-in role ids; this class hides RenmeDor.DataLayer.Role inside RenmeDor.OEMServices.
        /// </summary>
        public const int MasterCompanyManagerId = RenmeDor.DataLayer.Role.MasterCompanyManagerId;

        /// <summary>
        /// Both ids are constants, so their values are fixed into this assembly when it is built; a
        /// change in RenmeDor.DataLayer.Role takes effect here only after a rebuild.
        /// </summary>
        public const int MobileUserId = RenmeDor.DataLayer.Role.MobileUserId;

        public Role()
        {
        }

        public Role(bool success)
            : base(success)
        {
        }

        public Role(Exception e)
            : base(e)
        {
        }

        public Role(int id, string name, string description, SystemLanguages preferredLanguage, int companyId)
        {
            Id = id;
            Name = name;
            Description = description;
            PreferredLanguage = preferredLanguage;
            CompanyId = companyId;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public SystemLanguages PreferredLanguage { get; set; }

        public int CompanyId { get; set; }
    }
}

/*
 * Carries a company of a multi-company site through the OEM web methods, as a BaseState that also
 * reports the success or error of the call. MasterId passes the data layer's master company id
 * through under this class's name.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A company of a multi-company site.
    /// </summary>
    public class Company : BaseState
    {
        /// <summary>
        /// Id of the master company; this class hides RenmeDor.DataLayer.Company inside RenmeDor.OEMServices.
        /// </summary>
        public const int MasterId = RenmeDor.DataLayer.Company.MasterId;

        public Company()
        {
        }

        public Company(bool success)
            : base(success)
        {
        }

        public Company(Exception e)
            : base(e)
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name; the implicit BaseState
        /// constructor sets Success to true.
        /// </summary>
        public Company(int id, string name, string description, int concurrentUserLimit, string adminEmail, int threshold)
        {
            Id = id;
            Name = name;
            Description = description;
            ConcurrentUserLimit = concurrentUserLimit;
            AdminEmail = adminEmail;
            Threshold = threshold;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int ConcurrentUserLimit { get; set; }

        public string AdminEmail { get; set; }

        public int Threshold { get; set; }
    }
}

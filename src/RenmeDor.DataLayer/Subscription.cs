using System;
using System.IO;
using System.Xml.Serialization;
using RenmeDor.Subscription;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A scheduled delivery of a report (table Subscriptions); SubDef holds what is sent and how.
    /// </summary>
    [Table("Subscriptions")]
    public class Subscription : DataObject
    {
        private static readonly XmlSerializer DefinitionSerializer = new XmlSerializer(typeof(SubscriptionDef));

        [Column("SubscriptionId", Key = true)] public int Id;
        [Column("Description")] public string Description = string.Empty;
        [Column("ReportId")] public int ReportId;
        [Column("LastRun")] public DateTime LastRun;
        [Column("LastStatus")] public string LastStatus = string.Empty;
        [Column("OwnerId")] public int OwnerId;
        [Column("Definition")] private string definition = string.Empty;

        public SubscriptionDef SubDef;

        /// <summary>
        /// Reads the row and its definition (an empty one when none is stored).
        /// </summary>
        public override bool Load()
        {
            if (!base.Load())
            {
                return false;
            }
            SubDef = definition.Length == 0 ? new SubscriptionDef() : (SubscriptionDef)DefinitionSerializer.Deserialize(new StringReader(definition));
            return true;
        }

        /// <summary>
        /// Writes the subscription with its definition.
        /// </summary>
        public void Save()
        {
            StringWriter writer = new StringWriter();
            DefinitionSerializer.Serialize(writer, SubDef);
            definition = writer.ToString();
            Update();
        }
    }
}

/*
 * Plain data shapes for an energy catalogue: a document with a schema version and lists of load
 * records and dated wattage records. Each record is only a bag of settable properties with no
 * checks of its own.
 */
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Energy
{
    public sealed class LoadRecord
    {
        public int LoadId { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public string SubType { get; set; }
        public double? Watts { get; set; }
        public string LoadType { get; set; }
        public bool Included { get; set; }
        public int? RemappedTo { get; set; }
    }

    public sealed class WattsRecord
    {
        public int LoadId { get; set; }
        public long FromUnix { get; set; }
        public double Watts { get; set; }
        public bool Included { get; set; }
    }

    public sealed class EnergyCatalogueDocument
    {
        /// <summary>
        /// A new document has schema version 1 and empty, non-null lists, though the setters can
        /// still replace these with null.
        /// </summary>
        public EnergyCatalogueDocument()
        {
            SchemaVersion = 1;
            Loads = new List<LoadRecord>();
            Watts = new List<WattsRecord>();
        }

        public int SchemaVersion { get; set; }
        public List<LoadRecord> Loads { get; set; }
        public List<WattsRecord> Watts { get; set; }
    }
}

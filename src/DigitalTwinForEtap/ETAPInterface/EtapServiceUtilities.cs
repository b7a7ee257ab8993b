/*
 * Builds ETAP objects from BSON documents and arrays, and turns ETAP objects back into BSON, as
 * extension methods. The readers compose: ToILSTrigger uses ToDbid for its three nested ids and
 * ToStringList for its tags, and ToComponentInfoRequestList uses ToStringList for each property
 * list. The strict As* accessors make a missing element, or a value of another BSON type, throw
 * instead of defaulting.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace ETAPInterface {
    /// <summary>
    /// Conversions between the ETAP data types and the BSON documents of the query service's JSON commands.
    /// </summary>
    public static class EtapServiceUtilities {
        /// <summary>
        /// For example, { Id: 7 } gives Dbid 7, while an Id stored as Int64 or double throws.
        /// </summary>
        public static Dbid ToDbid(this BsonDocument bson) {
            return new Dbid { Id = bson["Id"].AsInt32 };
        }

        /// <summary>
        /// Writes the shape that ToDbid reads, so Dbid 7 round-trips as { Id: 7 }.
        /// </summary>
        public static BsonDocument ToBson(this Dbid id) {
            return new BsonDocument { { "Id", id.Id } };
        }

        /// <summary>
        /// The driver's default class map names each element after its property.
        /// </summary>
        public static BsonDocument ToBson(this TSStudyCaseInfo info) {
            return info.ToBsonDocument();
        }

        /// <summary>
        /// Each key becomes an element name with a BSON string value, and an empty dictionary gives
        /// an empty document.
        /// </summary>
        public static BsonDocument ToBson(this Dictionary<string, string> values) {
            return new BsonDocument(values.Select(v => new BsonElement(v.Key, v.Value)));
        }

        public static List<string> ToStringList(this BsonArray array) {
            return array.Select(v => v.AsString).ToList();
        }

        /// <summary>
        /// Each array item must be a document with a string ComponentID and a Properties array of
        /// strings.
        /// </summary>
        public static List<ComponentInfoRequest> ToComponentInfoRequestList(this BsonArray array) {
            return array.Select(v => new ComponentInfoRequest {
                ComponentID = v["ComponentID"].AsString,
                Properties = v["Properties"].AsBsonArray.ToStringList()
            }).ToList();
        }

        /// <summary>
        /// Properties becomes a nested document through the dictionary overload of ToBson.
        /// </summary>
        public static BsonArray ToBsonArray(this List<ComponentInfo> infos) {
            return new BsonArray(infos.Select(i => new BsonDocument {
                { "ComponentID", i.ComponentID },
                { "Type", i.Type },
                { "Properties", i.Properties.ToBson() }
            }));
        }

        /// <summary>
        /// Reads an ILS trigger in the form that the GetILSTriggers command writes it.
        /// </summary>
        public static ILSTrigger ToILSTrigger(this BsonDocument bson) {
            return new ILSTrigger {
                TriggerNum = bson["TriggerNum"].AsInt32,
                TriggerName = bson["TriggerName"].AsString,
                TriggerLevel = bson["TriggerLevel"].ToDouble(),
                InputType = bson["InputType"].AsInt32,
                SignalType = bson["SignalType"].AsInt32,
                Description = bson["Description"].AsString,
                LocationDbid = bson["LocationDbid"].AsBsonDocument.ToDbid(),
                LocationName = bson["LocationName"].AsString,
                LocationMeterDbid = bson["LocationMeterDbid"].AsBsonDocument.ToDbid(),
                LocationMeterName = bson["LocationMeterName"].AsString,
                ReverseMeterPolarity = bson["ReverseMeterPolarity"].AsBoolean,
                TriggerLogic = bson["TriggerLogic"].AsString,
                DelayShed = bson["DelayShed"].AsInt32,
                DelayRecovery = bson["DelayRecovery"].AsInt32,
                DelayCondition = bson["DelayCondition"].AsInt32,
                DelayRestore = bson["DelayRestore"].AsInt32,
                DelayUnits = bson["DelayUnits"].AsString,
                DbidInTagFile = bson["DbidInTagFile"].AsBsonDocument.ToDbid(),
                Tags = bson["Tags"].AsBsonArray.ToStringList(),
                NeedsToBeVerified = bson["NeedsToBeVerified"].AsBoolean,
                AlteredData = bson["AlteredData"].AsBoolean,
                Extra = bson.Contains("Extra") ? bson["Extra"].AsBsonDocument.ToDictionary(e => e.Name, e => e.Value.AsString) : null
            };
        }
    }
}

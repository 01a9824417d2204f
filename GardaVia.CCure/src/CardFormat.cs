/*
 * Holds a card format record fetched with Objects/GetAllWithCriteria and loads its field
 * definitions on demand through the shared access-control context.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using System;
using System.Collections.Generic;
using GardaVia.PacsCmn;
using System.Linq;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.CardFormat")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class CardFormat : CCureBaseObject
    {
        public string Description { get; set; }
        public bool Protected { get; set; }
        public Int64 PartitionID { get; set; }
        public bool Template { get; set; }
        public Int64 CardDataFormat { get; set; }
        public CardTechnologyType CardTechnology { get; set; }
        public Int64 CardUsage { get; set; }
        public Int64 ReversibleRead { get; set; }
        public int Length { get; set; }
        public bool Proprietary { get; set; }
        public bool UserDigits { get; set; }
        public Int64 CHUIDFormatID { get; set; }
        public Int64 ControllerType { get; set; }

        /// <summary>
        /// Runs a new query on each call, matching fields whose CardFormatID equals this object's
        /// ObjectID, and returns them in a fresh list that is empty when nothing matches. No
        /// caching takes place, so repeated calls repeat the query.
        /// </summary>
        public List<CardFormatField> GetCardFormatFields()
        {
            return AccessControlContext.Instance.ExecuteQuery<CardFormatField>(f => f.CardFormatID == ObjectID).ToList();
        }
    }
}

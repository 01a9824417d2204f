/*
 * A settable property bag that uses the same names as DaxLicense's license values. Each property
 * carries a DataAnnotations Display name that view helpers show as its label. It holds no logic,
 * and RoomCount here is nullable although DaxLicense.RoomCount is an int.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace GardaVia
{
    public class DaxLicenseHelper
    {
        [Display(Name = "Room Scheduling Expiration Date")]
        public DateTime RoomExpirationDate { get; set; }

        [Display(Name = "Housing Expiration Date")]
        public DateTime BedExpirationDate { get; set; }

        [Display(Name = "Permanent Expiration Date")]
        public DateTime PermExpirationDate { get; set; }

        [Display(Name = "Licensed Room Count - Permanent")]
        public int? PermRoomCount { get; set; }

        [Display(Name = "Room Scheduling Expiration Date - Temporary")]
        public DateTime? TempRoomExpirationDate { get; set; }

        [Display(Name = "Licensed Room Count - Temporary")]
        public int? TempRoomCount { get; set; }

        [Display(Name = "Licensed Bed Count - Permanent")]
        public int? PermBedCount { get; set; }

        [Display(Name = "Housing Expiration Date - Temporary")]
        public DateTime? TempBedExpirationDate { get; set; }

        [Display(Name = "Licensed Bed Count - Temporary")]
        public int? TempBedCount { get; set; }

        [Display(Name = "Licensed Desk Count")]
        public int? DeskCount { get; set; }

        [Display(Name = "Licensed Servers Unique ID")]
        public List<string> UID { get; set; }

        /// <summary>
        /// Unlike the Permanent and Temporary pairs, RoomCount and BedCount are labelled without a
        /// qualifier. This matches DaxLicense's getters, which pick the larger active grant.
        /// </summary>
        [Display(Name = "Licensed Room Count")]
        public int? RoomCount { get; set; }

        [Display(Name = "Licensed Bed Count")]
        public int? BedCount { get; set; }
    }
}

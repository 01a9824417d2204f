/*
 * Deserialization target for a password-policy response: each property binds to a snake_case JSON
 * key through JsonProperty, and the payload mixes boolean switches with integer settings.
 */
using GardaVia.LnlOpenAccess.ObjectModel;
using Newtonsoft.Json;
using System;

namespace GardaVia.LnlOpenAccess.ObjectModel
{
    public class Lnl_PasswordPolicyResponse : OpenAccessBaseObject
    {
        /// <summary>
        /// Binding goes by the attribute's key, not the C# name, so renaming a property keeps the
        /// same JSON key; a key missing from the payload leaves false, 0 or null.
        /// </summary>
        [JsonProperty("can_be_same_as_user_name")]
        public bool CanBeSameAsUserName { get; set; }

        [JsonProperty("disable_lockout_for_sa")]
        public bool DisableLockoutForSa { get; set; }

        /// <summary>
        /// These integers carry no range checks here; zero or negative values are kept exactly as
        /// received.
        /// </summary>
        [JsonProperty("expiration_days")]
        public int ExpirationDays { get; set; }

        [JsonProperty("expiration_first_reminder_days")]
        public int ExpirationFirstReminderDays { get; set; }

        [JsonProperty("expiration_reminder_days")]
        public int ExpirationReminderDays { get; set; }

        [JsonProperty("history_password_count")]
        public int HistoryPasswordCount { get; set; }

        /// <summary>
        /// Only the key suffix states the unit: minutes here and for the lockout and login-attempt
        /// reset intervals, and days for the expiration values, while minimum_password_age names
        /// none.
        /// </summary>
        [JsonProperty("inactivity_timeout_in_minutes")]
        public int InactivityTimeoutInMinutes { get; set; }

        [JsonProperty("is_expiration_policy_enabled")]
        public bool IsExpirationPolicyEnabled { get; set; }

        [JsonProperty("is_expiration_reminders_enabled")]
        public bool IsExpirationRemindersEnabled { get; set; }

        [JsonProperty("is_history_policy_enabled")]
        public bool IsHistoryPolicyEnabled { get; set; }

        [JsonProperty("is_inactivity_timeout_policy_enabled")]
        public bool IsInactivityTimeoutPolicyEnabled { get; set; }

        [JsonProperty("is_lockout_policy_enabled")]
        public bool IsLockoutPolicyEnabled { get; set; }

        [JsonProperty("is_minimum_length_required")]
        public bool IsMinimumLengthRequired { get; set; }

        [JsonProperty("is_numeric_characters_required")]
        public bool IsNumericCharactersRequired { get; set; }

        [JsonProperty("is_prohibited_password_policy_enabled")]
        public bool IsProhibitedPasswordPolicyEnabled { get; set; }

        [JsonProperty("is_special_characters_required")]
        public bool IsSpecialCharactersRequired { get; set; }

        [JsonProperty("is_upper_and_lower_case_required")]
        public bool IsUpperAndLowerCaseRequired { get; set; }

        [JsonProperty("lockout_interval_in_minutes")]
        public int LockoutIntervalInMinutes { get; set; }

        [JsonProperty("login_attempt_reset_interval_in_minutes")]
        public int LoginAttemptResetIntervalInMinutes { get; set; }

        [JsonProperty("login_attempt_threshold")]
        public int LoginAttemptThreshold { get; set; }

        [JsonProperty("minimum_length")]
        public int MinimumLength { get; set; }

        [JsonProperty("minimum_password_age")]
        public int MinimumPasswordAge { get; set; }

        /// <summary>
        /// This is the only reference-type member, so a response without "version" leaves it null
        /// rather than an empty string.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }


    }
}

/*
 * Maps one calendar event from JSON with Newtonsoft.Json. Private Start, End and Attendees
 * properties receive the nested JSON objects and flatten them into the public TimeStart, TimeEnd
 * and MailRequired. The serializer ignores those public properties under their own names.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>One event of the Office 365 calendar view, as the service's JSON gives it.</summary>
    public class Office365CalendarItem
    {
        [JsonProperty("Id")]
        public string ItemId { get; set; }

        public string Subject { get; set; }

        public bool IsAllDay { get; set; }

        [JsonIgnore]
        public DateTime? TimeStart { get; set; }

        [JsonIgnore]
        public DateTime? TimeEnd { get; set; }

        [JsonProperty("Organizer")]
        public Office365Recipient Organization { get; set; }

        /// <summary>The addresses of the required attendees.</summary>
        [JsonIgnore]
        public string[] MailRequired { get; set; }

        /// <summary>
        /// If the Start object is missing or null, TimeStart stays null. Otherwise it takes the
        /// nested DateTime value as the serializer parsed it.
        /// </summary>
        [JsonProperty("Start")]
        Office365DateTime Start { get => null; set => TimeStart = value?.DateTime; }

        [JsonProperty("End")]
        Office365DateTime End { get => null; set => TimeEnd = value?.DateTime; }

        [JsonProperty("Attendees")]
        Office365Attendee[] Attendees
        {
            get => null;
            // Keeps only attendees whose Type is exactly "Required", compared case-sensitively. An
            // attendee without an EmailAddress adds null. For example, Required a@x, Optional b@x
            // and a Required attendee with no address give ["a@x", null].
            set => MailRequired = value?.Where(a => a.Type == "Required").Select(a => a.EmailAddress?.Address).ToArray();
        }

        class Office365DateTime
        {
            public DateTime DateTime { get; set; }
        }

        class Office365Attendee
        {
            public string Type { get; set; }
            public Office365EmailAddress EmailAddress { get; set; }
        }
    }

    /// <summary>
    /// The JSON "Organizer" object. RFC822 gives its address, or null when EmailAddress is missing.
    /// </summary>
    public class Office365Recipient
    {
        public Office365EmailAddress EmailAddress { get; set; }

        /// <summary>The recipient's mail address.</summary>
        public string RFC822 => EmailAddress?.Address;
    }

    public class Office365EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}

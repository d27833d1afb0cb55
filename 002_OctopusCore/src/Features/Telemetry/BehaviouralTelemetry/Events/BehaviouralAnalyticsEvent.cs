/*
 * Collects the properties of one analytics event in three private dictionaries: user properties,
 * plain event properties, and event properties whose values must be anonymized. Subclass
 * constructors fill them through chainable Set methods, and each of those methods returns the same
 * event. A sender later calls GetEventProperties with an anonymizer, which copies the plain
 * properties and appends anonymized forms of the others, and GetUserProperties for a read-only
 * view. Every setter uses Dictionary.Add, so each property name may be set only once per event,
 * and a name must not appear in both event dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public abstract class BehaviouralAnalyticsEvent
    {
        protected BehaviouralAnalyticsEvent(string eventName, DateTimeOffset time)
        {
            EventName = eventName;
            Time = time;
        }

        public string EventName { get; }
        public DateTimeOffset Time { get; }

        /// <summary>
        /// Keyed by property name; read from outside only through GetUserProperties.
        /// </summary>
        IDictionary<string, object> UserProperties { get; } = new Dictionary<string, object>();
        IDictionary<string, object> EventProperties { get; } = new Dictionary<string, object>();
        /// <summary>
        /// Holds raw values that GetEventProperties anonymizes on every call: a string, or an array
        /// of strings or of ProcessTemplateUsageAnalytic. The raw values themselves stay here
        /// unchanged.
        /// </summary>
        IDictionary<string, object> EventPropertiesAnonymized { get; } = new Dictionary<string, object>();

        public IDictionary<string, object> GetEventProperties(IInstanceScopedStringAnonymizer anonymizer)
        {
            // Starts from a copy, so adding the anonymized entries does not alter the event's own
            // plain properties.
            var combinedEventProperties = new Dictionary<string, object>(EventProperties);
            foreach (var anonymizedEventProperty in EventPropertiesAnonymized)
            {
                // A string is an IEnumerable<char>, not an IEnumerable<string>, so a single string
                // matches only this branch.
                if (anonymizedEventProperty.Value is string singleStringValue)
                {
                    combinedEventProperties.Add(anonymizedEventProperty.Key, anonymizer.Anonymize(singleStringValue));
                }
                
                // A string array stored through the object[] overload still matches here because
                // the array keeps its runtime type. Each element is anonymized, and the list is
                // stored as a JSON array token.
                if (anonymizedEventProperty.Value is IEnumerable<string> anonymizableList)
                {
                    var valuesToAnonymize = new List<string>();
                    foreach (var anonymizableItem in anonymizableList)
                    {
                        valuesToAnonymize.Add(anonymizer.Anonymize(anonymizableItem));
                    }
                    combinedEventProperties.Add(anonymizedEventProperty.Key, JToken.FromObject(valuesToAnonymize));
                }

                // A ProcessTemplateUsageAnalytic array passed as object[] matches here. Only Id is
                // anonymized, while IsLatest and Version pass through. The tuples serialize with
                // Item1, Item2 and Item3 fields because tuple element names are not kept at run
                // time.
                if (anonymizedEventProperty.Value is IEnumerable<ProcessTemplateUsageAnalytic> processTemplates)
                {
                    (string, bool, string)[] combinedList = processTemplates.Select(pt => (anonymizer.Anonymize(pt.Id), pt.IsLatest, pt.Version)).ToArray();
                    combinedEventProperties.Add(anonymizedEventProperty.Key, JToken.FromObject(combinedList));
                }
            }

            // A value matching none of the three shapes, such as an object[] of other types, does
            // not appear in the result.
            return combinedEventProperties;
        }

        public IDictionary<string, object> GetUserProperties()
        {
            // Wraps rather than copies, so later SetUserProperty calls show through this view.
            return new ReadOnlyDictionary<string, object>(UserProperties);
        }

        /// <summary>
        /// Example: a null value with defaultValue "None" stores "None" as a plain, unanonymized
        /// property. If both are null, nothing is stored.
        /// </summary>
        public BehaviouralAnalyticsEvent SetAnonymizedEventPropertyIfNotNull(string propertyName, string? value, string? defaultValue = null)
        {
            if (value != null)
            {
                SetAnonymizedEventProperty(propertyName, value);
            } else if (defaultValue != null)
            {
                SetEventProperty(propertyName, defaultValue);
            }
            return this;
        }

        public BehaviouralAnalyticsEvent SetEventPropertyIfNotNull(string propertyName, string? value, string? defaultValue = null)
        {
            if (value != null)
            {
                SetEventProperty(propertyName, value);
            } else if (defaultValue != null)
            {
                SetEventProperty(propertyName, defaultValue);
            }
            return this;
        }

        public BehaviouralAnalyticsEvent SetAnonymizedEventProperty(string propertyName, string value)
        {
            EventPropertiesAnonymized.Add(propertyName, value);
            return this;
        }

        public BehaviouralAnalyticsEvent SetAnonymizedEventProperty(string propertyName, object[] value)
        {
            EventPropertiesAnonymized.Add(propertyName, value);
            return this;
        }

        /// <summary>
        /// An empty array adds no property, and a null array throws on Length.
        /// </summary>
        public BehaviouralAnalyticsEvent SetAnonymizedEventPropertyIfNotEmpty(string propertyName, object[] value)
        {
            if (value.Length == 0)
            {
                return this;
            }

            return SetAnonymizedEventProperty(propertyName, value);
        }

        public BehaviouralAnalyticsEvent SetUserProperty(string propertyName, string value)
        {
            UserProperties.Add(propertyName, value);
            return this;
        }

        public BehaviouralAnalyticsEvent SetEventProperty(string propertyName, string value)
        {
            EventProperties.Add(propertyName, value);
            return this;
        }

        public BehaviouralAnalyticsEvent SetEventProperty(string propertyName, int value)
        {
            // Example: 3 is stored as "3", so the value always travels as text.
            return SetEventProperty(propertyName, value.ToString());
        }

        public BehaviouralAnalyticsEvent SetEventProperty(string propertyName, bool value)
        {
            // Stores "True" or "False".
            return SetEventProperty(propertyName, value.ToString());
        }

        public BehaviouralAnalyticsEvent SetEventProperty(string propertyName, string[] value)
        {
            // Stored as a JSON array token, unlike the int and bool overloads, which store text.
            EventProperties.Add(propertyName, JToken.FromObject(value));
            return this;
        }
    }
}

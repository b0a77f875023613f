/*
 * Converts thermocycle profile steps, single or in sequences, between JSON and
 * `ThermocycleProfileStep`, reconciling a scalar "temperature" with a six-value "gradient" array.
 * On read, each JSON step is normalized by `Read` before default deserialization. On write,
 * `Write(step)` serializes with camelCase names and then rewrites the temperature, gradient and
 * isGradient fields. The sequence overloads just loop over the per-step helpers.
 */
using Flash.DataModel.Profile;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flash.DataModel.Converters
{
    public class ThermocycleProfileStepConverter : JsonConverter
    {
        /// <summary>
        /// `CanConvert` compares exact types, so a property declared as
        /// `List&lt;ThermocycleProfileStep&gt;` does not match either entry.
        /// </summary>
        private readonly Type[] _canConvertTypes = new Type[] {
            typeof(IEnumerable<ThermocycleProfileStep>),
            typeof(ThermocycleProfileStep)
        };

        private const string JSON_FIELD_GRADIENT = "gradient";
        private const string JSON_FIELD_IS_GRADIENT = "isGradient";
        private const string JSON_FIELD_TEMPERATURE = "temperature";

        public override bool CanRead { get => true; }

        /// <summary>
        /// Sequences are written as a JSON array of rewritten step objects; a single step becomes
        /// one object.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is IEnumerable<ThermocycleProfileStep> items)
            {
                Write(writer, items);
            }
            else if (value is ThermocycleProfileStep step)
            {
                Write(step).WriteTo(writer);
            }
            else
            {
                throw new JsonSerializationException(
                    $"Converter doesn't handle object of type {value.GetType()}. Wrong type"
                );
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var results = new List<ThermocycleProfileStep>();

            var jToken = JToken.Load(reader);
            // Only an exact single-step request returns one step; every other request returns a
            // list.
            if (objectType == typeof(ThermocycleProfileStep))
            {
                return Read(jToken);
            }

            if (jToken is JArray jArray)
            {
                foreach (var jArrayItem in jArray)
                {
                    results.Add(Read(jArrayItem));
                }
            }
            else
            {
                // A lone JSON object read for a sequence type is wrapped as a one-element list.
                results.Add(Read(jToken));
            }

            return results;
        }

        public override bool CanConvert(Type objectType)
        {
            return _canConvertTypes.Contains(objectType);
        }

        private ThermocycleProfileStep Read(JToken jToken)
        {
            var temperatureToken = jToken[JSON_FIELD_TEMPERATURE];
            // The nullable read leaves a missing or JSON-null temperature as null instead of
            // throwing.
            float? singleTemperature = (temperatureToken == null) ? null : temperatureToken.Value<float?>();

            // A nonzero scalar overrides any incoming gradient: {"temperature": 60} gets
            // "gradient" [60,60,60,60,60,60].
            if ((singleTemperature != null) && (singleTemperature != 0))
            {
                jToken[JSON_FIELD_GRADIENT] = new JArray(
                    Enumerable.Repeat(
                        (float)singleTemperature,
                        6
                        ));
            }
            else
            {
                // A missing, null or zero temperature is stored as 0, and any gradient in the JSON
                // is kept as sent.
                jToken[JSON_FIELD_TEMPERATURE] = new JValue(0f);
            }

            // The token has been modified in place, so deserialization sees the normalized fields.
            return jToken.ToObject<ThermocycleProfileStep>();
        }

        private void Write(JsonWriter writer, IEnumerable<ThermocycleProfileStep> steps)
        {
            var stepsJArray = new JArray();

            foreach (var step in steps)
            {
                var stepJObject = Write(step);
                stepsJArray.Add(stepJObject);
            }

            stepsJArray.WriteTo(writer);
        }

        /// <summary>
        /// Output always has six gradient values unless a real gradient is written, where the
        /// array's own length is used.
        /// </summary>
        private JObject Write(ThermocycleProfileStep step)
        {
            var stepJObject = JObject.FromObject(step, new JsonSerializer
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

            // Replace "temperature" with "gradient" (or vice versa)
            // depending on whether it's a default temperature or gradient temperature

            if (step.Temperature == 0) // default temperature (no gradient)
            {
                // Zero means no single temperature, so the field is written as null.
                stepJObject[JSON_FIELD_TEMPERATURE] = null;
            }

            if (step.TemperatureArray == null) // default temperature (no gradient)
            {
                // Step with Temperature 95 and no array writes temperature 95, gradient six 95s,
                // isGradient false.
                stepJObject[JSON_FIELD_GRADIENT] = new JArray(
                    Enumerable.Repeat(step.Temperature, 6).ToArray());
                stepJObject[JSON_FIELD_IS_GRADIENT] = new JValue(false);
            }
            else if(step.TemperatureArray.IsAllTemperaturesSame)
            {
                // A uniform array is written like a single temperature; the scalar field keeps
                // whatever `Temperature` holds.
                stepJObject[JSON_FIELD_GRADIENT] = new JArray(
                    Enumerable.Repeat(step.TemperatureArray.Temperatures.First(), 6).ToArray());
                stepJObject[JSON_FIELD_IS_GRADIENT] = new JValue(false);
            }
            else // gradient (each probe has different temperature)
            {
                // For a true gradient the scalar is cleared so readers use the per-probe values.
                stepJObject[JSON_FIELD_TEMPERATURE] = null;
                stepJObject[JSON_FIELD_GRADIENT] = new JArray(step.TemperatureArray.Temperatures);
                stepJObject[JSON_FIELD_IS_GRADIENT] = new JValue(true);
            }

            return stepJObject;
        }
    }
}

/*
 * Renders a DotLiquid template against a JSON source: a null or empty source becomes an empty
 * object, additionalData entries are merged in, and the combined dictionary is the template's
 * data.
 */
using CvEntitiesMsg;
using DotLiquid;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GALLANIX.ApiTemplateMapper
{
    class TemplateRenderer
    {
        public static string Convert(string source, string templateSrc, IDictionary<string, object> additionalData = null)
        {
            if (string.IsNullOrEmpty(source))
            {
                source = "{}";
            }
            IDictionary<string, object> jsonInput = JsonConvert.DeserializeObject<IDictionary<string, object>>(source, new DictionaryConverter());
            if (additionalData != null)
            {
                foreach (var kvp in additionalData)
                {
                    // Add throws when a key already exists in the source JSON.
                    jsonInput.Add(kvp.Key, kvp.Value);
                }
            }
            var hash = Hash.FromDictionary(jsonInput);
            var template = Template.Parse(templateSrc);
            return template.Render(hash);
        }
    }
}

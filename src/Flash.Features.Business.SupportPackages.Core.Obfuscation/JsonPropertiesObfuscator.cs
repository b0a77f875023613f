/*
 * Masks chosen JSON values: the content is parsed, each property at any depth with a listed name
 * gets the value "***", and the tree is returned indented.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flash.Features.Business.SupportPackages.Core.Obfuscation
{
    /// <summary>
    /// Replaces the values of the named properties of a JSON file, wherever they stand, with "***".
    /// </summary>
    internal sealed class JsonPropertiesObfuscator : IFileObfuscator
    {
        private const string HIDDEN_VALUE = "***";

        private readonly string[] _propertyNames;

        public JsonPropertiesObfuscator(string filePath, params string[] propertyNames)
        {
            FilePath = filePath;
            _propertyNames = propertyNames;
        }

        public string FilePath { get; }

        public string Obfuscate(string fileContent)
        {
            var document = (JContainer)JToken.Parse(fileContent);
            // ToList snapshots the matches before values are replaced, so the tree is not changed
            // while Descendants walks it; names match case-sensitively.
            foreach (JProperty property in document.Descendants().OfType<JProperty>().Where(x => _propertyNames.Contains(x.Name)).ToList())
            {
                property.Value = HIDDEN_VALUE;
            }

            return document.ToString(Formatting.Indented);
        }
    }
}

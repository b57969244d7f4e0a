// Stand-in for the host's API (Realisable.*): the transform definition and its options bag.
using System.Collections.Generic;
using Realisable.Utils;

namespace Realisable.JobDefinition
{
    public class TransformDefinition
    {
        public TransformDefinition()
        {
            Options = new PropertyBag();
        }

        public string TransformId { get; set; }

        public PropertyBag Options { get; private set; }
    }

    /// <summary>
    /// Named option values. A missing option reads as an empty string, or as default(T) through
    /// the generic form.
    /// </summary>
    public class PropertyBag
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void SetProperty(string name, string value)
        {
            _values[name] = value;
        }

        public string GetProperty(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) && value != null ? value : string.Empty;
        }

        public T GetProperty<T>(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) && value != null ? Converter.ConvertTo<T>(value) : default(T);
        }
    }
}

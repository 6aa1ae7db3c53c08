/*
 * A mutable pair of strings, Name and Value, both set by the constructor.
 */
namespace ObsaVio.QuickViewPlugin
{
    public class DasProperty
    {
        public DasProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public string Value { get; set; }
    };
}

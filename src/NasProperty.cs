/*
 * Pairs a name string with a value string, both of which can be read and changed after
 * construction.
 */
namespace ObsaVio.QuickViewPlugin
{
    public class NasProperty
    {
        public NasProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
} 

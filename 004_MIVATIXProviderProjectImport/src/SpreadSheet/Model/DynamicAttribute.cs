/*
 * Pairs one string key with one string value; both are set together and stay writable.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class DynamicAttribute{
        public string Key {get;set;}
        public string Value { get; set; }

        /// <summary>
        /// Stores both arguments unchecked, so null or empty keys pass through.
        /// </summary>
        public DynamicAttribute(string key, string value) {
            Key = key;
            Value = value;
        }
    }
}

using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The value types a configuration attribute or an entity type can hold.
    /// </summary>
    public enum PropertyTypes { String, Double, Int16, Int32, Int64, Boolean, Object }

    /// <summary>
    /// One configuration setting kept by CPLLCIO, whatever its value type.
    /// </summary>
    public interface ICPLLCAttribute
    {
        string Key { get; }
        PropertyTypes Type { get; }
        bool Changed { get; set; }
    }

    /// <summary>
    /// A typed setting: assigning a different value raises Changed; a masked one hides its value
    /// when logged.
    /// </summary>
    public class SOLNOTECAttribute<T> : ICPLLCAttribute
    {
        private T value;

        public SOLNOTECAttribute(string key) { Key = key; }

        public string Key { get; }
        public PropertyTypes Type { get { return SOLNOTECGetType.getPropertyType<T>(); } }
        public bool Changed { get; set; }
        public bool isMasked { get; set; }

        public T Value
        {
            get { return value; }
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value)) Changed = true;
                this.value = value;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}({1})={2}{3}", Key, Type, isMasked ? "****" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), Changed ? " changed" : string.Empty);
        }
    }
}

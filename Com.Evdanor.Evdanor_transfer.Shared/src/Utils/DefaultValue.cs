/*
 * Sets each property that has a DefaultValueAttribute to that attribute's value, using
 * TypeDescriptor.
 */
using System.ComponentModel;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    public static class DefaultValue
    {
        public static void ApplyDefaultValues(this object self)
        {
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(self))
            {
                var attribute = property.Attributes[typeof (DefaultValueAttribute)] as DefaultValueAttribute;
                if (attribute != null)
                {
                    // The current value is overwritten whatever it was, and properties without the
                    // attribute are left as they are.
                    property.SetValue(self, attribute.Value);
                }
            }
        }
    }
}

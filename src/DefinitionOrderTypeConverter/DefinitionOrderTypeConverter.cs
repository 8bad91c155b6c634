/*
 * Makes a property grid list an object's properties in the order that reflection reports them on
 * its runtime type, instead of the grid's default sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace DefinitionOrderTypeConverter {
    class DefinitionOrderTypeConverter : TypeConverter {
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes) {
            PropertyDescriptorCollection sortedProperties = TypeDescriptor.GetProperties(value, attributes);
            var type = value.GetType();
            var propertyNames = new List<string>();
            foreach (var pi in type.GetProperties())
            {
                propertyNames.Add(pi.Name);
            }
            // Sort takes the reflected names as the order; descriptors whose names are not in that
            // array come after the named ones.
            return sortedProperties.Sort(propertyNames.ToArray());
        }
        public override bool GetPropertiesSupported(ITypeDescriptorContext context) 
        {
            return true;
        }
    }
}

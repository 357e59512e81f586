/*
 * EventArgs carrying a property name and its value as an untyped object. Both come from the
 * constructor and stay writable, so handlers must cast ValueProperty to the type they expect.
 */
namespace RENVITIX.Common
{
    using System;

    public class SOLROTIAModelPropertyChangedEventArgs : EventArgs
    {
        public SOLROTIAModelPropertyChangedEventArgs(string param_propertyName, object param_valueProperty)
        {
            this.propertyName = param_propertyName;
            this.valueProperty = param_valueProperty;
        }

        private string propertyName;

        public string PropertyName
        {
            get { return this.propertyName; }
            set { this.propertyName = value; }
        }

        private object valueProperty;

        public object ValueProperty
        {
            get { return this.valueProperty; }
            set { this.valueProperty = value; }
        }
    }
    
}

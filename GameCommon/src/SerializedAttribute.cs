/*
 * Marker attribute for properties and fields; carries no data.
 */
using System;

namespace System
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SerializedAttribute : Attribute
    {
        public SerializedAttribute() { }
    }
}

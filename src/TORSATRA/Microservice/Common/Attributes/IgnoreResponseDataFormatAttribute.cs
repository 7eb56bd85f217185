/*
 * Empty marker attribute that can be placed at most once on a method.
 */
using System;

namespace TORSATRA.Microservice.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class IgnoreResponseDataFormatAttribute : Attribute
    {
    }
}

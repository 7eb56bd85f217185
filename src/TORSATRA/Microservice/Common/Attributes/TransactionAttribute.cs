/*
 * Empty marker attribute that may be applied at most once per method.
 */
using System;

namespace TORSATRA.Microservice.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TransactionAttribute : Attribute
    {
    }
}

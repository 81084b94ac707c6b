/*
 * Tags a method with a field code, and since AllowMultiple is set, one method can carry several
 * codes.
 */
using System;

namespace Lanralin.Core.FastCalc
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ServerCalculatorAttribute:Attribute
    {
        private string m_FieldCode;
        public ServerCalculatorAttribute(string fieldCode)
        {
            m_FieldCode = fieldCode; 
        }

        public string FieldCode { get { return m_FieldCode; } }
    }
}

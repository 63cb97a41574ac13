using System;
using System.Collections.Generic;
using System.Reflection;

namespace VAOpsWinNet
{
    public static class Props
    {
        /// <summary>
        /// Values of the public string constants that type declares; empty for a null type.
        /// </summary>
        public static List<string> GetValuesForType(Type type)
        {
            var values = new List<string>();
            if (type == null)
                return values;

            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.IsLiteral && field.FieldType == typeof(string))
                    values.Add((string)field.GetRawConstantValue());
            }
            return values;
        }
    }
}

using System;
using System.Reflection;

namespace JalleDex.Model.Common
{
    /// <summary>
    /// 枚举项说明：编号前缀、显示文字、值
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDescription : Attribute
    {
        public string Code { get; private set; }

        public string Text { get; private set; }

        public int Value { get; private set; }

        public EnumDescription(string code, string text, int value)
        {
            Code = code;
            Text = text;
            Value = value;
        }

        /// <summary>
        /// 取枚举项的显示文字（无说明时为枚举名）
        /// </summary>
        public static string GetFieldText(object enumValue)
        {
            // For an undefined value or a combination of flags, ToString yields no field name. In
            // that case field is null and the plain ToString text is returned. A null enumValue
            // throws.
            FieldInfo field = enumValue.GetType().GetField(enumValue.ToString());
            EnumDescription description = field == null ? null : field.GetCustomAttribute<EnumDescription>();
            return description == null ? enumValue.ToString() : description.Text;
        }
    }
}

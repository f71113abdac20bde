/*
 * A XAML markup extension that turns an enum type into an array of value/description pairs. A list
 * control can then show each member's Description text while binding to the enum value itself. The
 * constructor passes the type through the EnumType setter, which rejects anything that is not an
 * enum or a nullable enum. ProvideValue then lists the enum's values and calls GetDescription for
 * each one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace License_Manager.Extensions
{
    /// <summary>
    /// The declared object[] matches the EnumerationMember[] built by ProvideValue, since arrays of
    /// reference types convert to object[].
    /// </summary>
    [MarkupExtensionReturnType(typeof(object[]))]
    class EnumExt : MarkupExtension
    {
        /// <summary>
        /// Value holds the boxed enum member for binding, and Description holds the text to
        /// display.
        /// </summary>
        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }

        private Type _enumType;

        public EnumExt(Type enumType)
        {
            if (enumType == null)
            {
                throw new ArgumentNullException(nameof(enumType));
            }
            this.EnumType = enumType;
        }

        public Type EnumType
        {
            get { return this._enumType; }
            private set
            {
                // Assigning the same type again returns before the check runs.
                if (this._enumType == value)
                {
                    return;
                }
                // Nullable enums are accepted by unwrapping them first. For example, eViews?
                // passes as eViews, while int? fails. The type is stored as given, so ProvideValue
                // unwraps it again.
                Type enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (!enumType.IsEnum)
                {
                    throw new ArgumentException("Type must be an Enum.");
                }
                this._enumType = value;
            }
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Enum.GetValues returns members in ascending numeric order, not source order. For a
            // nullable type, no entry is added for null.
            var enumValues = Enum.GetValues(Nullable.GetUnderlyingType(this.EnumType) ?? this.EnumType);

            return (from object enumValue in enumValues
                    select new EnumerationMember
                    {
                        Value = enumValue,
                        Description = this.GetDescription(enumValue)
                    }).ToArray();
        }

        public string GetDescription(object enumValue)
        {
            // GetField returns null for a value with no named member, such as a combined flag
            // value, and this line then throws. The value's own type is the enum, also when
            // EnumType is nullable.
            var descriptionAttribute = enumValue.GetType().GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()
                as DescriptionAttribute;
            // A member with no Description attribute falls back to its identifier text.
            return descriptionAttribute != null
                ? descriptionAttribute.Description
                : enumValue.ToString();
        }
    }
}

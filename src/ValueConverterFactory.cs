using System;
using System.Globalization;

namespace IvyOrm
{
	/// <summary>
	/// Makes the converters that turn a column's value into the type the caller asks for.
	/// </summary>
	public class ValueConverterFactory
	{
		/// <summary>
		/// Returns a converter from storageType to type, or null when that pair can't be converted.
		/// The converter receives null for a database NULL.
		/// </summary>
		public virtual Converter<object, object> GetFromDatabaseConverter(Type storageType, Type type)
		{
			Type underlyingType = Nullable.GetUnderlyingType(type) ?? type;
			bool acceptsNull = !type.IsValueType || underlyingType != type;
			Converter<object, object> converter;

			if (underlyingType.IsAssignableFrom(storageType))
			{
				converter = value => value;
			}
			else if (typeof(IConvertible).IsAssignableFrom(storageType) && typeof(IConvertible).IsAssignableFrom(underlyingType))
			{
				converter = value => Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture);
			}
			else
			{
				return null;
			}

			return value =>
			{
				if (value != null)
				{
					return converter(value);
				}
				if (acceptsNull)
				{
					return null;
				}
				throw new InvalidCastException("A database NULL can't be read as " + type.FullName);
			};
		}
	}
}

/*
 * A base class for types that wrap a single non-null value. Two objects are equal only if they
 * have the same runtime type and their values match under the comparer. So Model("x") and
 * Manufacturer("x") are not equal, even though both wrap a string.
 */
using System;
using System.Collections.Generic;

namespace Alexa.ValueObjects
{
    public abstract class ValueObject<T> : IEquatable<ValueObject<T>>
    {
        private readonly EqualityComparer<T> comparer;

        public T Value { get; }

        protected ValueObject( T value, EqualityComparer<T> comparer )
        {
            // For a non-nullable T such as bool, value is never null, so this never throws.
            if ( value == null )
            {
                throw new ArgumentNullException( nameof( value ) );
            }
            this.Value = value;
            this.comparer = comparer;
        }

        protected ValueObject(T value) : this(value, EqualityComparer<T>.Default)
        {
        }

        bool IEquatable<ValueObject<T>>.Equals( ValueObject<T> other )
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // ReSharper disable once AssignNullToNotNullAttribute
            if (other.GetType() != GetType())
            {
                return false;
            }

            // Reached only when both objects have the same runtime type, so only the wrapped
            // values remain to compare.
            return comparer.Equals( Value, other.Value );
        }

        public override bool Equals(object obj)
        {
            return obj is ValueObject<T> && ( (IEquatable<ValueObject<T>>)this ).Equals( (ValueObject<T> )obj );
        }

        public override int GetHashCode()
        {
            // Uses the same comparer as equality, so equal objects always produce equal hash
            // codes.
            return comparer.GetHashCode( Value );
        }

        public override string ToString()
        {
            // For example, a Sku wrapping ABC prints as "{Sku : ABC }".
            return "{" + GetType().Name + " : " + Value + " }";
        }
    }
}

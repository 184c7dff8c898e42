/*
 * Stand-in for the EnsureThat package (not served by the registry here): only the guard members
 * that the pipes call, Ensure.That(value, name).HasValue() and Ensure.String.IsNotEmptyOrWhiteSpace.
 */
using System;

namespace EnsureThat
{
    public static class Ensure
    {
        public static StringArg String { get; } = new StringArg();

        public static Param<T> That<T>(T value, string paramName = null) => new Param<T>(value, paramName);
    }

    public class StringArg
    {
        public string IsNotEmptyOrWhiteSpace(string value, string paramName = null)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value can not be empty or white space.", paramName);
            return value;
        }
    }

    public readonly struct Param<T>
    {
        public Param(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public T Value { get; }

        public string Name { get; }

        public Param<T> HasValue()
        {
            if (Value == null)
                throw new ArgumentNullException(Name);
            return this;
        }
    }
}

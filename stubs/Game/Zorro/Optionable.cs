// Stand-in for the game's Zorro.Core Optionable<T> (the game is not available here): a value that is there or not.
using System;

namespace Zorro.Core
{
    [Serializable]
    public struct Optionable<T>
    {
        private readonly bool hasValue;
        private readonly T value;

        private Optionable(T value)
        {
            hasValue = true;
            this.value = value;
        }

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new Optionable<T>(value);

        public bool IsSome => hasValue;

        public bool IsNone => !hasValue;

        public T Value
        {
            get
            {
                if (!hasValue)
                {
                    throw new InvalidOperationException("Optionable has no value");
                }
                return value;
            }
        }

        public override string ToString() => hasValue ? $"Some({value})" : "None";
    }
}

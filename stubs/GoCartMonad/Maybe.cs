// Stand-in for the GoCartMonad library: the Maybe monad (a value or nothing; a null value is
// nothing).
using System;

namespace GoCartMonad
{
    /// <summary>
    /// A value of type T, or nothing.
    /// </summary>
    public class Maybe<T>
    {
        #region Fields

        private readonly T _value;
        private readonly bool _hasValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Holds the value; a null value makes nothing.
        /// </summary>
        public Maybe(T value)
        {
            _value = value;
            _hasValue = value != null;
        }

        private Maybe()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Some(a) and Some(b) give Some(f(a, b)); otherwise nothing.
        /// </summary>
        public static Maybe<T> LiftM2<A, B>(Maybe<A> first, Maybe<B> second, Func<A, B, T> f)
        {
            return first.CaseOf(a => second.CaseOf(b => new Maybe<T>(f(a, b)), () => new Maybe<T>()),
                                () => new Maybe<T>());
        }

        /// <summary>
        /// some(value) when there is a value, otherwise none().
        /// </summary>
        public R CaseOf<R>(Func<T, R> some, Func<R> none)
        {
            return _hasValue ? some(_value) : none();
        }

        /// <summary>
        /// Maps the value; nothing stays nothing, and a null result is nothing.
        /// </summary>
        public Maybe<R> With<R>(Func<T, R> f)
        {
            return _hasValue ? new Maybe<R>(f(_value)) : new Maybe<R>();
        }

        /// <summary>
        /// Runs the action with the value, if there is one.
        /// </summary>
        public void Do(Action<T> some)
        {
            if (_hasValue)
            {
                some(_value);
            }
        }

        /// <summary>
        /// Runs some with the value, or none when there is nothing.
        /// </summary>
        public void Do(Action<T> some, Action none)
        {
            if (_hasValue)
            {
                some(_value);
            }
            else
            {
                none();
            }
        }

        #endregion
    }

    /// <summary>
    /// Makes Maybe values.
    /// </summary>
    public static class Maybe
    {
        /// <summary>
        /// The value as a Maybe; null is nothing.
        /// </summary>
        public static Maybe<T> Return<T>(T value)
        {
            return new Maybe<T>(value);
        }
    }
}

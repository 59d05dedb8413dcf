/*
 * Wraps one value of type T in a class, so every holder of the wrapper reads and updates the same
 * value.
 */
namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public class RefValue<T>
    {
        public RefValue(T val)
        {
            this._value = val;
        }

        private T _value;
        public T Value
        {
            get { return this._value; }
            set { this._value = value; }
        }
    }
}

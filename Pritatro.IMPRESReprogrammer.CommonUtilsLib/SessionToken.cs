/*
 * Identifies a session by a random Guid created in the constructor, so two tokens are equal only
 * when they hold the same Guid. Equals, GetHashCode, ToString and the == and != operators all use
 * that Guid alone. TTL can be read and written but plays no part in equality or hashing.
 */
using System;
using System.Runtime.InteropServices;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    [Serializable]
    [ComVisible(true)]
    public class SessionToken : IEquatable<SessionToken>
    {
        private readonly Guid _token;

        private int _ttl;
        public SessionToken()
        {
            _token = Guid.NewGuid();
        }

        public bool Equals(SessionToken other)
        {
            // This calls the overloaded == operator, which checks references through object casts,
            // so the null test returns false without recursing back into Equals.
            if (other == (SessionToken)null)
            {
                return false;
            }

            return Object.Equals(this._token, other._token);
        }

        public override bool Equals(Object obj)
        {
            if ((object)this == obj)
            {
                return true;
            }
            return Equals(obj as SessionToken);
        }

        public override int GetHashCode()
        {
            return this._token.GetHashCode();
        }

        public int TTL { get { return _ttl; } set { _ttl = value; } }

        public override string ToString()
        {
            return this._token.ToString();
        }

        public static bool operator ==(SessionToken a, SessionToken b)
        {
            // When both sides are null the reference test matches, so two null tokens compare
            // equal.
            if ((object)a == (object)b) return true;

            if (((object)a == null) || ((object)b == null))
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(SessionToken a, SessionToken b)
        {
            return !(a == b);
        }

    }
}

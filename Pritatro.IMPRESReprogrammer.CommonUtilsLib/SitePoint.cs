/*
 * Represents an endpoint by its address string. Equality, hashing and ToString all work on that
 * string alone, so two SitePoint instances built from the same address compare equal and hash
 * alike. The == and != operators handle null before calling Equals.
 */
using System;
using System.Runtime.InteropServices;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    [Serializable]
    [ComVisible(true)]
    public class SitePoint : IEquatable<SitePoint>
    {
        private string _address;

        public SitePoint(string address)
        {
            _address = address;
        }

        public bool Equals(SitePoint other)
        {
            if (other == (SitePoint)null)
            {
                return false;
            }

            // Object.Equals compares the strings by ordinal value and treats two null addresses as
            // equal.
            return Object.Equals(this._address, other._address);
        }

        public override bool Equals(Object obj)
        {
            if ((object)this == obj)
            {
                return true;
            }
            return Equals(obj as SitePoint);
        }

        public override int GetHashCode()
        {
            return this._address.GetHashCode();
        }

        public override string ToString()
        {
            return this._address;
        }

        public static bool operator ==(SitePoint a, SitePoint b)
        {
            // The object casts force reference comparison, so this check does not call the
            // operator again.
            if ((object)a == (object)b) return true;

            if (((object)a == null) || ((object)b == null))
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(SitePoint a, SitePoint b)
        {
            return !(a == b);
        }

    }
}

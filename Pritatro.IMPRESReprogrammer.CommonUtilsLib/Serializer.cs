/*
 * Deep-copies objects with a BinaryFormatter round trip, as AsyncResponse does with events. Every
 * type in the object graph must be marked [Serializable].
 */
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    internal static class Serializer
    {
        private readonly static object _Lock = new object();

        public static byte[] Serialize(object instance)
        {
            MemoryStream mem = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(mem, instance);
            return mem.ToArray();
        }

        /// <summary>
        /// Deserialize
        /// </summary>
        public static T Deserialize<T>(byte[] array)
        {
            MemoryStream mem = null;
            try
            {
                mem = new MemoryStream(array);
                BinaryFormatter formatter = new BinaryFormatter();
                // A T that does not match the stored type throws InvalidCastException. The finally
                // block closes the stream either way.
                return (T)(formatter.Deserialize(mem));
            }
            finally
            {
                if (mem != null)
                {
                    mem.Close();
                }
                mem = null;
            }
        }
    }
}

/*
 * Holds a 16-bit checksum value that ParseNew compares as a plain number and then stores on the
 * Message. CalculateCrc16 sums the ASCII bytes of a string, From wraps that sum, Parse reads a
 * value back from up to four hex digits, and ToString writes it as four uppercase hex digits.
 * Instances compare equal by that value alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zennelia.CmdBuilder
{
    public class Crc16 : IEquatable<Crc16>
    {
        /// <summary>
        /// Value 0 stands for no content: From and Parse return it for null or empty input, and it
        /// also equals any instance whose sum wrapped to 0.
        /// </summary>
        public static Crc16 Empty = new Crc16(0);

        protected ushort Crc { get; set; }

        protected Crc16()
        {
        }

        /// <summary>
        /// разбор строкового представления CRC
        /// </summary>
        /// <param name="crc">строковое представление CRC</param>
        public static Crc16 Parse(string crc)
        {
            if (string.IsNullOrEmpty(crc))
            {
                return Empty;
            }

            // Four hex digits are the most a ushort holds. Failures from Convert.ToUInt16 are
            // rethrown as ArgumentException.
            if (crc.Length > 4)
            {
                throw new ArgumentException("Строковое представление CRC не может быть больше 4-х символов");
            }

            try
            {
                return new Crc16(Convert.ToUInt16(crc, 16));
            }
            catch (Exception)
            {
                throw new ArgumentException("Строковое представление CRC может содержать только символы [0-9], [A-F]");
            }
        }

        public Crc16(ushort crc)
        {
            Crc = crc;
        }

        public static Crc16 From(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                return new Crc16
                {
                    Crc = CalculateCrc16(str)
                };
            }
            return Empty;
        }

        public static Crc16 From(IList<string> content)
        {
            if (content == null)
            {
                return Empty;
            }

            if (content.Count == 0)
            {
                return Empty;
            }

            // Items are joined with commas plus a trailing comma, so ["a","b"] is summed as
            // "a,b,".
            return From(content.Aggregate((x, y) => x + "," + y) + ",");
        }

        /// <summary>
        /// Adds every byte into a 16-bit unsigned counter that wraps past 65535, so byte order does
        /// not change the result. Characters outside ASCII count as '?' (63). Example: "AB" gives
        /// 65+66=131.
        /// </summary>
        public static ushort CalculateCrc16(string str)
        {
            byte[] buf = Encoding.ASCII.GetBytes(str);
            ushort crc = 0;
            int i = buf.Length;
            while (i > 0)
            {
                crc += buf[--i];
            }
            return crc;
        }

        public override string ToString()
        {
            // Always four digits, so 131 becomes "0083".
            return Crc.ToString("X4");
        }

        public bool Equals(Crc16 other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.Crc == Crc;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Only the exact runtime type Crc16 can match through this overload.
            if (obj.GetType() != typeof(Crc16))
            {
                return false;
            }
            return Equals((Crc16) obj);
        }

        public override int GetHashCode()
        {
            return Crc.GetHashCode();
        }

        public static bool operator ==(Crc16 left, Crc16 right)
        {
            // The static object.Equals handles null on either side, so two nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(Crc16 left, Crc16 right)
        {
            return !Equals(left, right);
        }
    }
}

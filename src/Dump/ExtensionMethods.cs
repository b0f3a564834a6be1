/*
 * StringBuilder helpers that right-align text in fixed-width columns by left-padding it with
 * spaces. The sequence overload pads each value to the same width, and both overloads return the
 * builder so calls can be chained.
 */
using DotNetty.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixvotor.Core.Communicate.Dump
{
    internal static class ExtensionMethods
    {
        public static StringBuilder AppendPadLeft(this StringBuilder sb, IEnumerable<string> values, int width)
        {
            foreach (var value in values)
            {
                sb.AppendPadLeft(value, width);
            }

            return sb;
        }

        /// <summary>
        /// PadLeft never truncates, so a value longer than width is appended whole and pushes the
        /// later columns to the right.
        /// </summary>
        public static StringBuilder AppendPadLeft(this StringBuilder sb, string value, int width)
        {
            sb.Append(value.PadLeft(width));
            return sb;
        }
    }
}

/*
 * Signals a failed board operation, carrying the board's error text in its message.
 */
using System;

namespace Ixvotor.Core.Communicate.PCIE
{
    public class TestBoardException : Exception
    {
        public TestBoardException(string message) : base(message){}
    }
}

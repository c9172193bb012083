/*
 * Exception carrying an integer code with its message; the code is fixed when constructed.
 */
using System;

namespace ScanSnapScanner
{
    public class CodecException : ApplicationException
    {
        public CodecException(int code, string msg) : base(msg)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }
}

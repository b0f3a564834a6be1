using System;
using System.Linq;

namespace Ixvotor.Core.Common
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The first inner exception, past nested AggregateExceptions.
        /// </summary>
        public static Exception UnwrapFirst(this AggregateException ex)
        {
            return ex.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
        }
    }
}

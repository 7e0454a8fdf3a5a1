/*
 * Exception that carries only a message, handed straight to the base Exception.
 */
using System;

namespace Evvonex.Base
{
    /// <summary>
    /// 框架业务异常
    /// </summary>
    public class BfException : Exception
    {
        public BfException(string message) : base(message) { }
    }
}

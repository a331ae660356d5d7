/*
 * An exception that carries a message, optionally wrapping an inner exception as its cause.
 */
using System;

namespace EvvoDex.Models;

public class PaperOutException : Exception
{
    public PaperOutException(string message) : base(message) { }
    public PaperOutException(string message, Exception inner) : base(message, inner) { }
}

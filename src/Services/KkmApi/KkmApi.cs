/*
 * Declares a record of five identity strings and two sealed exception types that carry only a
 * message.
 */
#nullable enable
using System;

namespace EvvoDex.Services.KkmApi;

/// <summary>ККТ: РНМ, ИНН, ФН, адрес и ОФД.</summary>
public sealed record KktIdentity(string Rnm, string Inn, string Fn, string Address, string Ofd);

public sealed class KkmTaskException : Exception
{
    public KkmTaskException(string message) : base(message) { }
}

/// <summary>
/// Same shape as KkmTaskException; only the distinct type lets catch clauses tell the two apart.
/// </summary>
public sealed class KkmTaskDateException : Exception
{
    public KkmTaskDateException(string message) : base(message) { }
}

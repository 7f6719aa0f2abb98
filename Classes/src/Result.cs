/*
 * Carries an operation's success flag, exception and message; Result<T> adds Data.
 */
using System;

namespace ResultNS; // the namespace DAL_DuckDB's "using ResultNS;" names

public class Result
{
    public Boolean Success { get; set; }
    public Exception exception { get; set; }
    public string CustomMessage { get; set; }

}

public class Result<T> : Result
{
    public T Data;
}

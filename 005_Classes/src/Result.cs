/*
 * Carries an operation's success flag, exception and message; Result<T> adds Data.
 */
using System;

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

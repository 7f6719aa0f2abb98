/*
 * Holds a nullable result beside a nullable exception, each settable independently.
 */
using System;

namespace DAL_DuckDB;

public class ResultOrException<T>
{
    public T? Result { get; set; }
    public Exception? Exception { get; set; }
}

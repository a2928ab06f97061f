/*
 * Factory methods build a Result carrying either a value or an error, with default in the unused
 * slot.
 */
namespace TaldaTra.Shared;

public class Result
{
    public static Result<T, TK> Failed<T, TK> (TK wrong)
    {
        return new Result<T, TK>(false, default, wrong);
    }
    
    public static Result<T, TK> Ok<T, TK> (T ok)
    {
        return new Result<T, TK>(true, ok, default);
    }
}

/// <summary>
/// Either a value (IsOk) or an error; the unused slot holds default.
/// </summary>
public class Result<T, TK>
{
    public Result(bool isOk, T? value, TK? error)
    {
        IsOk = isOk;
        Value = value;
        Error = error;
    }

    public bool IsOk { get; }
    public bool IsError => !IsOk;
    public T? Value { get; }
    public TK? Error { get; }

    public static Result<T, TK> Ok(T value) => new(true, value, default);

    public static Result<T, TK> Failed(TK error) => new(false, default, error);

    public override string ToString() => IsOk ? $"Ok: {Value}" : $"Failed: {Error}";
}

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

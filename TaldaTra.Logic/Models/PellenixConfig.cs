namespace TaldaTra.Logic.Models;

public class PellenixConfig
{
    public int? Id { get; set; }
    public string? Category { get; set; }
    public int? RestaurantId { get; set; }
    public string Code { get; set; }
    public string? Value { get; set; }
    public string? Description { get; set; }
    public int? CurrentFlag { get; set; }
    public bool? IsSecret { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PellenixConfig"/> class with the specified code.
    /// </summary>
    /// <param name="code">Configuration code.</param>
    public PellenixConfig(string code)
    {
        Code = code;
    }
}

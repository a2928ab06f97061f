/*
 * Organization record with the same multi-line ToString layout as PellenixEntity.
 */
namespace TaldaTra.Logic.Models;

public class PellenixOrganization
{
    public string? RoleId { get; set; }
    public string? Pin { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    
    /// <summary>
    /// A null DeletedAt renders as "Not Deleted". CreatedAt and UpdatedAt use the current culture's
    /// DateTime format.
    /// </summary>
    public override string ToString()
    {
        return $"PellenixOrganization: " +
               $"\nRoleId: {RoleId}" +
               $"\nPin: {Pin}" +
               $"\nCreatedAt: {CreatedAt}" +
               $"\nUpdatedAt: {UpdatedAt}" +
               $"\nDeletedAt: {(DeletedAt.HasValue ? DeletedAt.ToString() : "Not Deleted")}";
    }
}

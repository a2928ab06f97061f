/*
 * Role-and-entity record with timestamps and a multi-line text rendering.
 */
namespace TaldaTra.Logic.Models;


public class PellenixEntity
{
    public string? RoleId { get; set; }
    public string? EntityId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    
    /// <summary>
    /// Each field goes on its own line, and a null DeletedAt prints "Not Deleted" instead of an
    /// empty value.
    /// </summary>
    public override string ToString()
    {
        return $"PellenixEntity: " +
               $"\nRoleId: {RoleId}" +
               $"\nEntityId: {EntityId}" +
               $"\nCreatedAt: {CreatedAt}" +
               $"\nUpdatedAt: {UpdatedAt}" +
               $"\nDeletedAt: {(DeletedAt.HasValue ? DeletedAt.ToString() : "Not Deleted")}";
    }
}

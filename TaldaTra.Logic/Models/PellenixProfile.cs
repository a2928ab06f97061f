/*
 * User profile with a nested organization and entity list. Its ToString builds a multi-line dump
 * by calling ToString on each nested object.
 */
namespace TaldaTra.Logic.Models;

public class PellenixProfile
{
    public string? Id { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PersonId { get; set; }
    public string? OrganizationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    
    public PellenixOrganization? Organization { get; set; }
    public List<PellenixEntity>? Entities { get; set; }

    public override string ToString()
    {
        // Null and empty Entities both print "No Entities". Otherwise entity texts are joined with
        // ", ". Each entity text contains line breaks, so two entities give "PellenixEntity:
        // ...\nDeletedAt: ..., PellenixEntity: ...".
        var entitiesString = Entities != null && Entities.Any() 
            ? string.Join(", ", Entities.Select(e => e.ToString())) 
            : "No Entities";

        return $"PellenixProfile: " +
               $"\nId: {Id}" +
               $"\nEmail: {Email}" +
               $"\nFirstName: {FirstName}" +
               $"\nLastName: {LastName}" +
               $"\nPersonId: {PersonId}" +
               $"\nOrganizationId: {OrganizationId}" +
               $"\nCreatedAt: {CreatedAt}" +
               $"\nUpdatedAt: {UpdatedAt}" +
               $"\nDeletedAt: {(DeletedAt.HasValue ? DeletedAt.ToString() : "Not Deleted")}" +
               $"\nOrganization: {(Organization != null ? Organization.ToString() : "No Organization")}" +
               $"\nEntities: {entitiesString}";
    }

}

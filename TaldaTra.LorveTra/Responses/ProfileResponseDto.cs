/*
 * Response shapes for a user profile: identity fields, one organization membership with a role and
 * a pin, and a list of entity memberships with their roles. Each record carries creation and
 * update times and an optional deletion time.
 */
namespace TaldaTra.LorveTra.Responses;

public class ProfileResponseDto
{
    public string Id { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PersonId { get; set; }
    public string OrganizationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public OrganizationDto Organization { get; set; }
    /// <summary>
    /// Holds any number of entity memberships despite the singular name.
    /// </summary>
    public List<EntityDto> Entity { get; set; }
}

public class OrganizationDto
{
    public string RoleId { get; set; }
    public string Pin { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class EntityDto
{
    public string RoleId { get; set; }
    public string EntityId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/*
 * Lists the ids of the entities whose details are requested, as plain strings.
 */
namespace TaldaTra.LorveTra.Requests;

public class EntityDetailsRequestDto
{
    public List<string> entityIds { get; set; }
}

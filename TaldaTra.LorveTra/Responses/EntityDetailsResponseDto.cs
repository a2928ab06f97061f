/*
 * Shapes entity details together with their source-specific internal ids, which PellenixMapper
 * turns into a PellenixStore.
 */
namespace TaldaTra.LorveTra.Responses;

public class InternalIdDto
{
    public string Source { get; set; }
    public string SourceId { get; set; }
}

public class EntityDetailsResponseDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<InternalIdDto> InternalIds { get; set; }
}

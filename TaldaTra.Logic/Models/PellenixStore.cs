namespace TaldaTra.Logic.Models;

public class PellenixInternalId
{
    // PellenixStore internal Identifiers, this is useful for extracting identifiers like sellPellenixUrl which can be used to open store in PellenixBack
    public string? Source { get; set; }
    public string? SourceId { get; set; }
}

public class PellenixStore
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public List<PellenixInternalId>? InternalIds { get; set; }

    public string GetUrlSafeIdentifier()
    {
        var sellPellenixUrl = InternalIds?.FirstOrDefault(id =>
            id.Source?.Equals("sellPellenixUrl", StringComparison.OrdinalIgnoreCase) == true);

        if (sellPellenixUrl != null && !string.IsNullOrWhiteSpace(sellPellenixUrl.SourceId))
        {
            // Strip .storehost.example from the URL
            string sourceId = sellPellenixUrl.SourceId;
            if (sourceId.Contains(".storehost.example"))
            {
               return sourceId.Replace(".storehost.example", "");
                
            }

            return sourceId;
        }

        // Fallback: use the ID, or "store" if it is missing
        
         return Id ?? "store";
    }
}

namespace TaldaTra.Logic.Models;

public class PellenixPrintPayload
{
    /// <summary>
    /// Role/function of printer (e.g., "Receipt", "Zebra")
    /// </summary>
    public string? PrintDeviceRole { get; set; }
    
    /// <summary>
    /// Format type of content ("TEXT", "PNG", "JPG", or "PDF")
    /// </summary>
    public string? PrintContentType { get; set; }
    
    /// <summary>
    /// Url where print content can be fetched if not modest in size (up to ~200kb)
    /// </summary>
    public string? PrintContentUrl { get; set; }
    
    /// <summary>
    /// Actual content to print (if less than 200kb)
    /// </summary>
    public string? PrintContent { get; set; }
    
    /// <summary>
    /// Whether to open cash drawer after printing
    /// </summary>
    public bool? PrintPopDrawer { get; set; }
    
    /// <summary>
    /// Number of labels to print
    /// </summary>
    public int? NumToPrint { get; set; }
    
    public int? PrintRequests { get; set; }
}
